/*
 * Manages per-building unit production queues in a match. It validates and commits produce, cancel
 * and rally commands, debits and refunds credits through the economy rules, and advances queued
 * items each tick until they spawn as units through the match authority. Every public operation
 * first checks that the authority, occupancy grid, building rules and economy rules still carry
 * the stamp captured at construction. An identity change from the authority wipes all queues.
 * Commit re-runs Validate before mutating, and both Commit and Tick hold a re-entrancy flag so
 * nested mutations are refused. Spawn exits and rally destinations are searched around each
 * building, aimed toward an enemy construction yard or the map centre.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Handles the three production command kinds; any other kind is refused in Validate and throws
    /// in Commit.
    /// </summary>
    public sealed class ProductionRules : ICommandHandler
    {
        /// <summary>
        /// Read from the authority at construction. IsValid compares every collaborator's current
        /// stamp against it, so a stamp change on any of them makes this instance report invalid.
        /// </summary>
        private readonly MatchStamp initialStamp;
        private readonly MatchAuthority authority;
        private readonly OccupancyGrid occupancy;
        private readonly BuildingRules buildingRules;
        private readonly EconomyRules economyRules;
        private readonly ProductionRulesOptions options;
        /// <summary>
        /// Optional callback that returns a count for a roster owner, which CanSpawnUnits adds to
        /// the live unit total. A value outside 0..16384 or a throwing callback makes the limit
        /// check fail.
        /// </summary>
        private readonly Func<long, int>? passengerCount;
        /// <summary>
        /// Can be set after construction. Each spawn is reported to it if present; a null sink just
        /// skips the notification.
        /// </summary>
        private IProductionSpawnSink? spawnSink;

        /// <summary>
        /// Keyed by building. Index 0 is the head that spawns first, and an entry is removed as
        /// soon as its list empties, so a present key normally holds items.
        /// </summary>
        private readonly Dictionary<EntityKey, List<TrackedProductionItem>> queues;
        /// <summary>
        /// Filled by SetRallyPoint commands and kept until Invalidate, even after the building's
        /// queue is removed.
        /// </summary>
        private readonly Dictionary<EntityKey, WorldPosition> rallyPoints;
        /// <summary>
        /// Reused each tick to receive building completion records, so Tick clears it before each
        /// drain.
        /// </summary>
        private readonly List<BuildingCompletionRecord> completionDrainBuffer;

        /// <summary>
        /// Cleared only by Invalidate and never set back, so after that every later command, tick
        /// and snapshot is refused.
        /// </summary>
        private bool isValid = true;
        /// <summary>
        /// True while Commit or Tick is mutating. It blocks nested Commit, Tick and sandbox
        /// changes, and makes Invalidate return without effect during that window.
        /// </summary>
        private bool isExecutingMutation;

        /// <summary>
        /// Once true, the two sandbox flags below replace the options' instant and tech-unlock
        /// policy for every owner.
        /// </summary>
        private bool sandboxPolicyOverridden;
        private bool sandboxInstant;
        private bool sandboxUnlockTech;

        public MatchStamp Stamp { get { return initialStamp; } }
        public MatchAuthority Authority { get { return authority; } }
        public OccupancyGrid Occupancy { get { return occupancy; } }
        public BuildingRules Buildings { get { return buildingRules; } }
        public EconomyRules Economy { get { return economyRules; } }
        public ProductionRulesOptions Options { get { return options; } }

        /// <summary>
        /// Without a sandbox override the options decide. With one, only the configured sandbox
        /// owner can be instant, and only when the instant flag was set.
        /// </summary>
        public bool IsInstantFor(long owner)
        {
            if (!sandboxPolicyOverridden) return options.IsInstantFor(owner);
            return sandboxInstant && options.SandboxOwner.HasValue && options.SandboxOwner.Value == owner;
        }

        /// <summary>
        /// Mirrors IsInstantFor for the tech-unlock flag, which lets CheckTechCanProduce skip every
        /// prerequisite check.
        /// </summary>
        public bool HasTechUnlockFor(long owner)
        {
            if (!sandboxPolicyOverridden) return options.HasTechUnlockFor(owner);
            return sandboxUnlockTech && options.SandboxOwner.HasValue && options.SandboxOwner.Value == owner;
        }

        public IProductionSpawnSink? SpawnSink
        {
            get { return spawnSink; }
            set { spawnSink = value; }
        }

        /// <summary>
        /// Combines the local flag, the collaborators' own validity, stamp equality for all four
        /// stamped objects and a match that has not ended; most entry points check it first.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid
                    && occupancy.IsValid
                    && buildingRules.IsValid
                    && economyRules.IsValid
                    && authority.State.Stamp.Equals(initialStamp)
                    && occupancy.Stamp.Equals(initialStamp)
                    && buildingRules.Stamp.Equals(initialStamp)
                    && economyRules.Stamp.Equals(initialStamp)
                    && authority.State.Phase != MatchPhase.Ended;
            }
        }

        /// <summary>
        /// One queued unit. TimeRemaining counts down in Tick, while TotalTime stays fixed for the
        /// progress and refund fractions.
        /// </summary>
        private sealed class TrackedProductionItem
        {
            public string UnitType { get; }
            public double TimeRemaining { get; set; }
            public double TotalTime { get; }
            /// <summary>
            /// Set when a finished item could not spawn because of the unit limit or a failed
            /// entity add. Nothing in this class clears it. In sandbox matches it makes a cancel
            /// refund the full cost.
            /// </summary>
            public bool BlockedByCapacity { get; set; }

            public TrackedProductionItem(string unitType, double totalTime)
            {
                UnitType = unitType;
                TimeRemaining = totalTime;
                TotalTime = totalTime;
                BlockedByCapacity = false;
            }
        }

        /// <summary>
        /// Null collaborators throw, and missing options fall back to the defaults. Every
        /// collaborator must share the authority's current stamp, or construction fails with
        /// ArgumentException.
        /// </summary>
        public ProductionRules(
            MatchAuthority authority,
            OccupancyGrid occupancy,
            BuildingRules buildingRules,
            EconomyRules economyRules,
            IProductionSpawnSink? spawnSink = null,
            ProductionRulesOptions? options = null,
            Func<long, int>? passengerCount = null)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
            this.occupancy = occupancy ?? throw new ArgumentNullException(nameof(occupancy));
            this.buildingRules = buildingRules ?? throw new ArgumentNullException(nameof(buildingRules));
            this.economyRules = economyRules ?? throw new ArgumentNullException(nameof(economyRules));
            this.spawnSink = spawnSink;
            this.options = options ?? ProductionRulesOptions.Default;
            this.passengerCount = passengerCount;

            if (!authority.State.Stamp.Equals(occupancy.Stamp))
                throw new ArgumentException("OccupancyGrid stamp must match MatchAuthority stamp.", nameof(occupancy));
            if (!authority.State.Stamp.Equals(buildingRules.Stamp))
                throw new ArgumentException("BuildingRules stamp must match MatchAuthority stamp.", nameof(buildingRules));
            if (!authority.State.Stamp.Equals(economyRules.Stamp))
                throw new ArgumentException("EconomyRules stamp must match MatchAuthority stamp.", nameof(economyRules));

            // Captured only after the three stamp checks pass, so it matches every collaborator at
            // the start.
            this.initialStamp = authority.State.Stamp;
            // The handler invalidates this instance, which drops all queued work and rally points.
            this.authority.IdentityInvalidated += OnIdentityInvalidated;

            this.queues = new Dictionary<EntityKey, List<TrackedProductionItem>>();
            this.rallyPoints = new Dictionary<EntityKey, WorldPosition>();
            this.completionDrainBuffer = new List<BuildingCompletionRecord>();
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        /// <summary>
        /// Nothing is refunded: queued items, rally points and the sandbox override are simply
        /// discarded. The early return means a call made during Commit or Tick leaves the local
        /// state untouched, while IsValid still reflects any stamp mismatch.
        /// </summary>
        public void Invalidate()
        {
            if (isExecutingMutation) return;
            
            isValid = false;
            sandboxPolicyOverridden = false;
            sandboxInstant = false;
            sandboxUnlockTech = false;
            queues.Clear();
            rallyPoints.Clear();
            completionDrainBuffer.Clear();
        }

        /// <summary>
        /// Allows the override only in a valid, current sandbox match, for the options' sandbox
        /// owner, when that owner is a participating human in the roster.
        /// </summary>
        public bool CanSetSandboxPolicy(MatchStamp expected, long owner)
        {
            if (isExecutingMutation || !IsValid || !expected.Equals(initialStamp) || !authority.IsCurrent(expected))
                return false;

            if (authority.State.Kind != MatchKind.Sandbox)
                return false;

            if (!options.SandboxOwner.HasValue || options.SandboxOwner.Value != owner)
                return false;

            if (!authority.State.TryGetPlayer(owner, out RosterEntry? entry) || entry.Namespace != ActorNamespace.Human)
                return false;

            return entry.Participating;
        }

        /// <summary>
        /// Both flags are replaced together, so a later call can switch either one off. Only
        /// Invalidate clears the override itself.
        /// </summary>
        public bool TrySetSandboxPolicy(MatchStamp expected, long owner, bool unlockTech, bool instant)
        {
            if (!CanSetSandboxPolicy(expected, owner)) return false;

            sandboxPolicyOverridden = true;
            sandboxUnlockTech = unlockTech;
            sandboxInstant = instant;
            return true;
        }

        /// <summary>
        /// Shared conditions are checked before the command kind. A null or foreign execution, a
        /// wrong match id or epoch, a match that is not running, an unadmitted actor or a
        /// non-participating owner all give ProducerUnavailable.
        /// </summary>
        public SafeRefusal Validate(CommandExecution execution)
        {
            if (!IsValid || execution == null || execution.Request == null || execution.Actor == null)
                return SafeRefusal.ProducerUnavailable;

            if (!ReferenceEquals(execution.State, authority.State))
                return SafeRefusal.ProducerUnavailable;

            if (!string.Equals(execution.Request.MatchUid, initialStamp.MatchUid, StringComparison.Ordinal) ||
                execution.Request.Epoch != initialStamp.Epoch)
                return SafeRefusal.ProducerUnavailable;

            if (authority.State.Phase != MatchPhase.Running)
                return SafeRefusal.ProducerUnavailable;

            if (!authority.Admitted(execution.Actor))
                return SafeRefusal.ProducerUnavailable;

            if (!authority.State.TryGetPlayer(execution.Actor.Owner, out RosterEntry? actorEntry) || !actorEntry.Participating)
                return SafeRefusal.ProducerUnavailable;

            switch (execution.Request.Kind)
            {
                case CommandKind.ProduceUnit:
                    return ValidateProduceUnit(execution);
                case CommandKind.CancelProduction:
                    return ValidateCancelProduction(execution);
                case CommandKind.SetRallyPoint:
                    return ValidateSetRallyPoint(execution);
                default:
                    return SafeRefusal.ProducerUnavailable;
            }
        }

        /// <summary>
        /// Validation is repeated here so a command that went stale since it was validated throws
        /// instead of being partly applied. The flag is cleared in finally even if a commit step
        /// throws.
        /// </summary>
        public void Commit(CommandExecution execution)
        {
            if (isExecutingMutation)
                throw new InvalidOperationException("Re-entrant mutation not permitted during command commit.");

            SafeRefusal refusal = Validate(execution);
            if (refusal != SafeRefusal.None)
                throw new InvalidOperationException($"Command revalidation failed with refusal: {refusal}");

            isExecutingMutation = true;
            try
            {
                switch (execution.Request.Kind)
                {
                    case CommandKind.ProduceUnit:
                        CommitProduceUnit(execution);
                        break;
                    case CommandKind.CancelProduction:
                        CommitCancelProduction(execution);
                        break;
                    case CommandKind.SetRallyPoint:
                        CommitSetRallyPoint(execution);
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported production command kind.");
                }
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// The order of checks decides which refusal the player sees: producer problems first, then
        /// missing tech, the global unit limit, per-owner caps, and credits last. Example: an owner
        /// with three live trucks and one queued truck gets UnitLimit even with enough credits.
        /// </summary>
        private SafeRefusal ValidateProduceUnit(CommandExecution execution)
        {
            CommandPayload? payload = execution.Request.Payload;
            if (payload == null || string.IsNullOrEmpty(payload.Definition))
                return SafeRefusal.ProducerUnavailable;

            if (!payload.Target.IsValid || payload.Target.Kind != EntityKind.Building)
                return SafeRefusal.ProducerUnavailable;

            if (!buildingRules.TryGetBuildingSnapshot(payload.Target, out BuildingSnapshot bSnap))
                return SafeRefusal.ProducerUnavailable;

            if (bSnap.Owner != execution.Actor.Owner || !bSnap.IsBuilt)
                return SafeRefusal.ProducerUnavailable;

            if (!authority.State.TryGetEntity(payload.Target, out EntityState building) || building.HitPoints <= 0)
                return SafeRefusal.ProducerUnavailable;

            // Resolves the unit through the owner's faction; this definition supplies the cost
            // checked at the end.
            if (!FactionCatalog.TryUnitFor(authority.State, execution.Actor.Owner, payload.Definition, out UnitDefinition uDef))
                return SafeRefusal.ProducerUnavailable;

            if (!BuildingDefinitions.TryGet(bSnap.DefinitionId, out BuildingDefinition bDef) || !BuildingCanProduce(bDef, payload.Definition))
                return SafeRefusal.ProducerUnavailable;

            if (!CheckTechCanProduce(execution.Actor.Owner, payload.Definition))
                return SafeRefusal.MissingPrerequisites;

            // Only checks room for one more unit right now. Queued items are not counted against
            // the global limit, so they can later block at spawn time.
            if (!CanSpawnUnits(1))
                return SafeRefusal.UnitLimit;

            // Trucks are capped at four per owner, counting live units plus items in that owner's
            // queues.
            if (SupplyConfig.IsTruck(payload.Definition))
            {
                if (LiveAndQueued(execution.Actor.Owner, payload.Definition) >= 4)
                    return SafeRefusal.UnitLimit;
            }

            // This definition is capped at one per owner, live or queued.
            if (payload.Definition == "MCV")
            {
                if (LiveAndQueued(execution.Actor.Owner, payload.Definition) >= 1)
                    return SafeRefusal.UnitLimit;
            }

            if (!economyRules.HasCredits(execution.Actor.Owner, uDef.Cost))
                return SafeRefusal.InsufficientCredits;

            return SafeRefusal.None;
        }

        /// <summary>
        /// Credits are debited when the item is enqueued, before any build time passes. A failed
        /// debit throws because Validate already checked HasCredits.
        /// </summary>
        private void CommitProduceUnit(CommandExecution execution)
        {
            CommandPayload payload = execution.Request.Payload!;
            long owner = execution.Actor.Owner;

            // The faction is resolved again from the state; Validate already proved the unit
            // exists for this owner.
            UnitDefinition uDef = FactionCatalog.Unit(FactionCatalog.FactionOf(authority.State, owner), payload.Definition);

            if (!economyRules.RemoveCredits(owner, uDef.Cost))
                throw new InvalidOperationException("Failed to debit production cost from economy.");

            // Example: BuildTime 20 for an AI owner with a difficulty multiplier of 1.5 and a
            // ProductionSpeedMultiplier of 2 gives 20 * 1.5 / 2 = 15 units of work. Non-AI owners
            // skip the difficulty multiplier.
            double buildDuration = uDef.BuildTime;

            if (authority.State.TryGetPlayer(owner, out RosterEntry? roster) && roster.Namespace == ActorNamespace.Ai)
            {
                if (GameDefinition.Default.AIBuildTimeMultiplier is { } mults &&
                    mults.TryGetValue(options.AiDifficulty, out double mult))
                {
                    buildDuration *= mult;
                }
            }

            // A non-finite or negative result, such as from dividing by a zero speed multiplier,
            // collapses to 0. The item is then already complete when it reaches the head of the
            // queue.
            buildDuration /= options.ProductionSpeedMultiplier;
            if (!CoreLimits.Finite(buildDuration) || buildDuration < 0.0)
                buildDuration = 0.0;

            // Queues are created lazily per building and appended at the tail, so production is
            // first-in first-out.
            if (!queues.TryGetValue(payload.Target, out List<TrackedProductionItem>? queue))
            {
                queue = new List<TrackedProductionItem>();
                queues.Add(payload.Target, queue);
            }

            queue.Add(new TrackedProductionItem(payload.Definition, buildDuration));
        }

        /// <summary>
        /// Needs a non-empty queue on a building the actor owns. Unlike producing, it does not
        /// require the building to be built or alive. When both a 1-based index and a definition
        /// are given, a matching item must exist.
        /// </summary>
        private SafeRefusal ValidateCancelProduction(CommandExecution execution)
        {
            CommandPayload? payload = execution.Request.Payload;
            if (payload == null || !payload.Target.IsValid || payload.Target.Kind != EntityKind.Building)
                return SafeRefusal.ProducerUnavailable;

            if (!queues.TryGetValue(payload.Target, out List<TrackedProductionItem>? queue) || queue.Count == 0)
                return SafeRefusal.ProducerUnavailable;

            if (!buildingRules.TryGetBuildingSnapshot(payload.Target, out BuildingSnapshot bSnap) || bSnap.Owner != execution.Actor.Owner)
                return SafeRefusal.ProducerUnavailable;

            if (payload.QueueIndex.HasValue && payload.Definition != null)
            {
                int idx = FindNearestQueueItem(queue, payload.QueueIndex.Value, payload.Definition);
                if (idx < 0)
                    return SafeRefusal.ProducerUnavailable;
            }

            return SafeRefusal.None;
        }

        /// <summary>
        /// Without both an index and a definition the newest (last) item is cancelled. With both,
        /// the matching item nearest the given 1-based position is cancelled.
        /// </summary>
        private void CommitCancelProduction(CommandExecution execution)
        {
            CommandPayload payload = execution.Request.Payload!;
            if (!queues.TryGetValue(payload.Target, out List<TrackedProductionItem>? queue) || queue.Count == 0)
                throw new InvalidOperationException("Queue is empty during cancellation commit.");

            int indexToRemove;
            if (payload.QueueIndex.HasValue && payload.Definition != null)
            {
                indexToRemove = FindNearestQueueItem(queue, payload.QueueIndex.Value, payload.Definition);
                if (indexToRemove < 0)
                    throw new InvalidOperationException("Target queue item not found for cancellation.");
            }
            else
            {
                indexToRemove = queue.Count - 1;
            }
            TrackedProductionItem canceled = queue[indexToRemove];
            queue.RemoveAt(indexToRemove);

            UnitDefinition uDef = FactionCatalog.Unit(FactionCatalog.FactionOf(authority.State, execution.Actor.Owner), canceled.UnitType);

            // Refund example: cost 1000, TotalTime 10 and TimeRemaining 2.5 give a fraction of
            // 0.25 and a refund of 250, rounded down. A zero TotalTime keeps the fraction at 1,
            // and a capacity-blocked item in a sandbox match is refunded in full.
            double remainderFraction = 1.0;
            if (canceled.BlockedByCapacity && options.IsSandbox)
            {
                remainderFraction = 1.0;
            }
            else if (canceled.TotalTime > 0.0)
            {
                remainderFraction = Math.Min(1.0, Math.Max(0.0, canceled.TimeRemaining / canceled.TotalTime));
            }

            double refund = Math.Floor(uDef.Cost * remainderFraction);
            if (refund > 0.0)
            {
                economyRules.AddCredits(execution.Actor.Owner, refund);
            }

            // Drops the empty list so the queue map holds only buildings with pending work.
            if (queue.Count == 0)
            {
                queues.Remove(payload.Target);
            }
        }

        /// <summary>
        /// The rally position must be finite and inside the map rectangle, edges included. The
        /// building must be built, owned by the actor and alive.
        /// </summary>
        private SafeRefusal ValidateSetRallyPoint(CommandExecution execution)
        {
            CommandPayload? payload = execution.Request.Payload;
            if (payload == null || !payload.Target.IsValid || payload.Target.Kind != EntityKind.Building)
                return SafeRefusal.ProducerUnavailable;

            if (!payload.Position.IsFinite)
                return SafeRefusal.InvalidPlacement;

            if (payload.Position.X < 0.0 || payload.Position.Z < 0.0 ||
                payload.Position.X > authority.State.MapWidth || payload.Position.Z > authority.State.MapHeight)
                return SafeRefusal.InvalidPlacement;

            if (!buildingRules.TryGetBuildingSnapshot(payload.Target, out BuildingSnapshot bSnap))
                return SafeRefusal.ProducerUnavailable;

            if (bSnap.Owner != execution.Actor.Owner || !bSnap.IsBuilt)
                return SafeRefusal.ProducerUnavailable;

            if (!authority.State.TryGetEntity(payload.Target, out EntityState building) || building.HitPoints <= 0)
                return SafeRefusal.ProducerUnavailable;

            return SafeRefusal.None;
        }

        private void CommitSetRallyPoint(CommandExecution execution)
        {
            CommandPayload payload = execution.Request.Payload!;
            // Overwrites any earlier rally point; it is read when units spawn from this building.
            rallyPoints[payload.Target] = payload.Position;
        }

        /// <summary>
        /// Returns false without doing anything when re-entered, invalid, not running, or given a
        /// non-finite or negative dt. Otherwise it reconciles stale queues, spawns units for
        /// completed buildings, advances and pops each queue, and returns true.
        /// </summary>
        public bool Tick(double dt)
        {
            if (isExecutingMutation)
                return false;

            if (!IsValid || authority.State.Phase != MatchPhase.Running)
                return false;

            if (!CoreLimits.Finite(dt) || dt < 0.0)
                return false;

            isExecutingMutation = true;
            try
            {
                // Runs first so queues of destroyed, unbuilt or captured buildings are dropped
                // before any work is spent on them.
                Reconcile();

                completionDrainBuffer.Clear();
                // The building rules fill the buffer, given a limit argument of 64; each record
                // can trigger a spawn below.
                buildingRules.DrainCompletions(completionDrainBuffer, 64);

                for (int i = 0; i < completionDrainBuffer.Count; i++)
                {
                    BuildingCompletionRecord completion = completionDrainBuffer[i];
                    if (!BuildingDefinitions.TryGet(completion.DefinitionId, out BuildingDefinition bDef))
                        continue;

                    // A building whose definition names a unit to spawn gets one unit on
                    // completion, with no credit cost. Other completions are skipped.
                    string? spawnedType = bDef.SpawnsUnit;
                    if (string.IsNullOrEmpty(spawnedType))
                        continue;

                    // If the unit limit is reached or the faction lacks the unit, this spawn is
                    // dropped, not deferred.
                    if (CanSpawnUnits(1) && FactionCatalog.TryUnitFor(authority.State, completion.Owner, spawnedType, out UnitDefinition uDef))
                    {
                        WorldPosition spawn = ComputeSpawnExitPosition(completion.Key, spawnedType);
                        if (authority.TryAddEntity(
                                EntityKind.Unit,
                                spawnedType,
                                completion.Owner,
                                spawn,
                                uDef.Hp,
                                uDef.Hp,
                                0.0,
                                out EntityKey newKey))
                        {
                            WorldPosition? rally = ComputeRallyDestination(completion.Key, spawnedType);
                            spawnSink?.OnUnitSpawned(newKey, completion.Key, rally);
                        }
                    }
                }

                // Keys are copied because the loop removes entries, and a dictionary cannot be
                // modified while it is being enumerated.
                var activeKeys = new List<EntityKey>(queues.Keys);
                for (int i = 0; i < activeKeys.Count; i++)
                {
                    EntityKey bKey = activeKeys[i];
                    if (!queues.TryGetValue(bKey, out List<TrackedProductionItem>? queue) || queue.Count == 0)
                        continue;

                    // A building that is gone or no longer built loses its queue without refund.
                    if (!buildingRules.TryGetBuildingSnapshot(bKey, out BuildingSnapshot bSnap) || !bSnap.IsBuilt)
                    {
                        queues.Remove(bKey);
                        continue;
                    }

                    TrackedProductionItem front = queue[0];
                    if (front == null)
                        continue;

                    // The energy multiplier scales the work budget. Non-finite or negative values
                    // become 0, which stops progress for this owner.
                    double mult = economyRules.GetEnergyMultiplier(bSnap.Owner);
                    if (!CoreLimits.Finite(mult) || mult < 0.0) mult = 0.0;

                    bool isInstant = IsInstantFor(bSnap.Owner);

                    // Instant production zeroes every item at once, but only while the owner has
                    // energy.
                    if (mult > 0.0 && isInstant)
                    {
                        for (int j = 0; j < queue.Count; j++)
                            queue[j].TimeRemaining = 0.0;
                    }

                    // Work flows down the queue. Example: dt 0.5, multiplier 1, items with 0.3 and
                    // 2.0 remaining end at 0 and 1.8, because the 0.2 left after the head finishes
                    // goes to the next item.
                    double workBudget = dt * mult;

                    for (int j = 0; j < queue.Count; j++)
                    {
                        if (workBudget <= 0.0)
                            break;
                        TrackedProductionItem item = queue[j];
                        double slice = Math.Min(Math.Max(0.0, item.TimeRemaining), workBudget);
                        item.TimeRemaining -= slice;
                        workBudget -= slice;
                    }

                    // At most eight items leave one queue per tick. The counter rises before each
                    // attempt, so discarded unknown units count toward the eight.
                    const int MaxPopPerTick = 8;
                    int poppedThisTick = 0;
                    while (queue.Count > 0 && poppedThisTick < MaxPopPerTick)
                    {
                        poppedThisTick++;
                        TrackedProductionItem head = queue[0];
                        if (head == null)
                            break;

                        // Stops at the first unfinished head, so finished items behind it wait and
                        // spawn in queue order.
                        if (head.TimeRemaining > 0.0)
                            break;
                        // An instant owner with no energy spawns nothing, even for items already
                        // at zero.
                        if (mult <= 0.0 && isInstant) 
                            break; 

                        // A full unit limit marks the head as blocked and leaves it in place to
                        // retry on a later tick.
                        if (!CanSpawnUnits(1))
                        {
                            head.BlockedByCapacity = true;
                            break;
                        }

                        WorldPosition spawn = ComputeSpawnExitPosition(bKey, head.UnitType);
                        // A unit the owner's faction cannot resolve is discarded without refund,
                        // and the loop moves on to the next head.
                        if (!FactionCatalog.TryUnitFor(authority.State, bSnap.Owner, head.UnitType, out UnitDefinition uDef))
                        {
                            queue.RemoveAt(0);
                            continue;
                        }

                        // A failed entity add is handled like a full unit limit: the item stays at
                        // the head, marked as blocked.
                        if (!authority.TryAddEntity(
                                EntityKind.Unit,
                                head.UnitType,
                                bSnap.Owner,
                                spawn,
                                uDef.Hp,
                                uDef.Hp,
                                0.0,
                                out EntityKey newKey))
                        {
                            head.BlockedByCapacity = true;
                            break;
                        }

                        // Removed only after the entity exists. The sink then gets the new key,
                        // the producing building and the rally destination, which may be null.
                        queue.RemoveAt(0);

                        WorldPosition? rally = ComputeRallyDestination(bKey, head.UnitType);
                        spawnSink?.OnUnitSpawned(newKey, bKey, rally);
                    }

                    if (queue.Count == 0)
                        queues.Remove(bKey);
                }

                return true;
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Drops a queue if its building snapshot is missing or unbuilt, its entity is missing or
        /// has no hit points, or the entity owner differs from the snapshot owner. Returns the
        /// number of dropped queues; their credits are not refunded.
        /// </summary>
        public int Reconcile()
        {
            if (!IsValid)
                return 0;

            // Stale keys are collected first because removing entries inside the foreach would
            // break enumeration.
            var stale = new List<EntityKey>();
            foreach (KeyValuePair<EntityKey, List<TrackedProductionItem>> kvp in queues)
            {
                EntityKey bKey = kvp.Key;
                if (!buildingRules.TryGetBuildingSnapshot(bKey, out BuildingSnapshot bSnap) || !bSnap.IsBuilt ||
                    !authority.State.TryGetEntity(bKey, out EntityState bState) || bState.HitPoints <= 0 || bState.Owner != bSnap.Owner)
                {
                    stale.Add(bKey);
                }
            }

            for (int i = 0; i < stale.Count; i++)
                queues.Remove(stale[i]);

            return stale.Count;
        }

        /// <summary>
        /// Removes the queue directly, with no validity check and no refund; the rally point is
        /// kept.
        /// </summary>
        public void ClearQueue(EntityKey buildingKey)
        {
            queues.Remove(buildingKey);
        }

        /// <summary>
        /// Fails for an invalid instance or a missing or unbuilt building. A built building without
        /// a queue still yields a snapshot with no items.
        /// </summary>
        public bool TryGetSnapshot(EntityKey buildingKey, out ProductionQueueSnapshot? snapshot)
        {
            snapshot = null;
            if (!IsValid)
                return false;

            if (!buildingRules.TryGetBuildingSnapshot(buildingKey, out BuildingSnapshot bSnap) || !bSnap.IsBuilt)
                return false;

            var items = new List<ProductionItemSnapshot>();
            if (queues.TryGetValue(buildingKey, out List<TrackedProductionItem>? queue))
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    TrackedProductionItem t = queue[i];
                    // The completed fraction: 3 remaining of 12 gives 0.75, clamped to 0..1. A
                    // zero total counts as complete.
                    double frac = t.TotalTime <= 0.0 ? 1.0 : Math.Min(1.0, Math.Max(0.0, 1.0 - (t.TimeRemaining / t.TotalTime)));
                    items.Add(new ProductionItemSnapshot(t.UnitType, t.TimeRemaining, t.TotalTime, frac, t.BlockedByCapacity));
                }
            }

            WorldPosition? rally = rallyPoints.TryGetValue(buildingKey, out WorldPosition rp) ? rp : null;

            snapshot = new ProductionQueueSnapshot(buildingKey, items, rally, initialStamp);
            return true;
        }

        /// <summary>
        /// Only built buildings appear, ordered by building id so that repeated calls list them in
        /// the same order.
        /// </summary>
        public ReadOnlyCollection<ProductionQueueSnapshot> SnapshotAll()
        {
            if (!IsValid)
                return new ReadOnlyCollection<ProductionQueueSnapshot>(new List<ProductionQueueSnapshot>());

            var results = new List<ProductionQueueSnapshot>();
            ReadOnlyCollection<BuildingSnapshot> bList = buildingRules.SnapshotBuildings();
            for (int i = 0; i < bList.Count; i++)
            {
                if (bList[i].IsBuilt && TryGetSnapshot(bList[i].Key, out ProductionQueueSnapshot? snap))
                    results.Add(snap!);
            }

            results.Sort((a, b) => a.BuildingKey.Id.CompareTo(b.BuildingKey.Id));
            return results.AsReadOnly();
        }

        public WorldPosition GetSpawnExitPosition(EntityKey buildingKey, string unitType)
        {
            return ComputeSpawnExitPosition(buildingKey, unitType);
        }

        public WorldPosition? GetRallyDestination(EntityKey buildingKey, string unitType)
        {
            return ComputeRallyDestination(buildingKey, unitType);
        }

        /// <summary>
        /// Tries spawn cells on an ellipse just outside the footprint, starting toward the first
        /// living enemy construction yard (or the map centre) and fanning out. It returns the
        /// building position if no cell qualifies, or the default position if the building cannot
        /// be found.
        /// </summary>
        private WorldPosition ComputeSpawnExitPosition(EntityKey buildingKey, string unitType)
        {
            if (!buildingRules.TryGetBuildingSnapshot(buildingKey, out BuildingSnapshot bSnap) ||
                !authority.State.TryGetEntity(buildingKey, out EntityState bState))
            {
                return default(WorldPosition);
            }

            WorldPosition bPos = bState.Position;
            if (!BuildingDefinitions.TryGet(bSnap.DefinitionId, out BuildingDefinition bDef))
                return bPos;

            double cs = occupancy.GridSize;
            // Example: a footprint of 3 by 2 with grid size 16 gives radii of (1.5 + 1.2) * 16 =
            // 43.2 along X and (1 + 1.2) * 16 = 35.2 along Z.
            double exitX = (bDef.FootprintX / 2.0 + 1.2) * cs;
            double exitZ = (bDef.FootprintZ / 2.0 + 1.2) * cs;

            UnitDefinitions.TryGet(unitType, out UnitDefinition? uDef);
            bool isAir = uDef != null && uDef.IsAir.GetValueOrDefault();
            // Radius 5 for infantry or unknown units, 7 for vehicles and harvesters, 8 for air; it
            // only sets the spacing tested below.
            double unitRadius = 5.0;
            if (isAir)
            {
                unitRadius = 8.0;
            }
            else if (uDef != null)
            {
                if (uDef.ArmorType == ArmorType.LightVehicle || uDef.ArmorType == ArmorType.HeavyVehicle || uDef.IsHarvester)
                    unitRadius = 7.0;
            }

            WorldPosition? enemyPos = null;
            ReadOnlyCollection<BuildingSnapshot> bList = buildingRules.SnapshotBuildings();
            for (int i = 0; i < bList.Count; i++)
            {
                BuildingSnapshot other = bList[i];
                // Takes the first living construction yard of another team in snapshot order, not
                // the nearest one.
                if (other.Team != bSnap.Team && string.Equals(other.DefinitionId, "ConstructionYard", StringComparison.Ordinal))
                {
                    if (authority.State.TryGetEntity(other.Key, out EntityState oState) && oState.HitPoints > 0.0)
                    {
                        enemyPos = oState.Position;
                        break;
                    }
                }
            }

            double dirX;
            double dirZ;
            if (enemyPos.HasValue)
            {
                dirX = enemyPos.Value.X - bPos.X;
                dirZ = enemyPos.Value.Z - bPos.Z;
            }
            else
            {
                dirX = authority.State.MapWidth / 2.0 - bPos.X;
                dirZ = authority.State.MapHeight / 2.0 - bPos.Z;
            }

            // A building almost exactly at the aim point would give a meaningless angle, so it
            // aims east (+X) instead.
            if (Math.Abs(dirX) + Math.Abs(dirZ) < 1.0)
            {
                dirX = 1.0;
                dirZ = 0.0;
            }

            double angle0 = Math.Atan2(dirZ, dirX);
            // Angles nearest the preferred direction are tried first, alternating sides, ending
            // directly behind the building.
            int[] offsetsDeg = { 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180 };

            WorldPosition? fallback = null;
            ReadOnlyCollection<EntityState> bUnitsList = authority.State.SnapshotEntities();
            // A unit closer than three quarters of the radius blocks a spot. Radius 5 gives 3.75,
            // squared 14.0625. The tiny epsilon lets a unit at exactly that distance pass.
            double minSpacingSq = unitRadius * 0.75 * (unitRadius * 0.75);

            for (int i = 0; i < offsetsDeg.Length; i++)
            {
                double finalAngle = angle0 + offsetsDeg[i] * (Math.PI / 180.0);
                double sx = bPos.X + Math.Cos(finalAngle) * exitX;
                double sz = bPos.Z + Math.Sin(finalAngle) * exitZ;

                int sRow;
                int sCol;
                // Candidates are snapped to the centre of their grid cell. Ground units also need
                // a vehicle-walkable cell; air units skip that test.
                if (!occupancy.WorldToCell(sx, sz, out sRow, out sCol))
                    continue;

                if (!isAir && !occupancy.IsVehicleWalkable(sRow, sCol))
                    continue;

                if (!occupancy.IsInBounds(sRow, sCol))
                    continue;

                occupancy.CellToWorld(sRow, sCol, out WorldPosition cellW);
                var candWorld = new WorldPosition(cellW.X, 0.0, cellW.Z);

                // The first cell that passes the terrain checks is kept as a fallback in case
                // every candidate is crowded.
                if (!fallback.HasValue)
                    fallback = candWorld;

                bool isBlocked = false;
                for (int j = 0; j < bUnitsList.Count; j++)
                {
                    EntityState other = bUnitsList[j];
                    if (other.Key.Kind != EntityKind.Unit || other.HitPoints <= 0.0)
                        continue;

                    UnitDefinitions.TryGet(other.DefinitionId, out UnitDefinition? oDef);
                    bool otherIsAir = oDef != null && oDef.IsAir.GetValueOrDefault();
                    // Ground and air units only block their own layer.
                    if (isAir != otherIsAir)
                        continue;

                    double dx = other.Position.X - candWorld.X;
                    double dz = other.Position.Z - candWorld.Z;
                    if ((dx * dx + dz * dz) < (minSpacingSq - 1e-9))
                    {
                        isBlocked = true;
                        break;
                    }
                }

                if (!isBlocked)
                {
                    return candWorld;
                }
            }

            return fallback.HasValue ? fallback.Value : bPos;
        }

        /// <summary>
        /// Picks where a new unit should head: the stored rally point, or a point past the building
        /// toward the enemy yard or map centre. It then moves that point to a free, walkable slot
        /// nearby. Returns null only when the building or its definition cannot be found.
        /// </summary>
        private WorldPosition? ComputeRallyDestination(EntityKey buildingKey, string unitType)
        {
            if (!buildingRules.TryGetBuildingSnapshot(buildingKey, out BuildingSnapshot bSnap) ||
                !authority.State.TryGetEntity(buildingKey, out EntityState bState))
            {
                return null;
            }

            if (!BuildingDefinitions.TryGet(bSnap.DefinitionId, out BuildingDefinition bDef))
                return null;

            double cs = occupancy.GridSize;
            UnitDefinitions.TryGet(unitType, out UnitDefinition? rallyUDef);
            bool isAir = rallyUDef != null && rallyUDef.IsAir.GetValueOrDefault();
            // These spacing radii are slightly larger than the exit radii: 6 by default, 8 for
            // vehicles and harvesters, 10 for air.
            double unitRadius = 6.0;
            if (isAir)
            {
                unitRadius = 10.0;
            }
            else if (rallyUDef != null)
            {
                if (rallyUDef.ArmorType == ArmorType.LightVehicle || rallyUDef.ArmorType == ArmorType.HeavyVehicle || rallyUDef.IsHarvester)
                    unitRadius = 8.0;
            }

            WorldPosition target;
            if (rallyPoints.TryGetValue(buildingKey, out WorldPosition rally))
            {
                target = rally;
            }
            else
            {
                WorldPosition? enemyPos = null;
                ReadOnlyCollection<BuildingSnapshot> bList = buildingRules.SnapshotBuildings();
                for (int i = 0; i < bList.Count; i++)
                {
                    BuildingSnapshot other = bList[i];
                    if (other.Team != bSnap.Team && string.Equals(other.DefinitionId, "ConstructionYard", StringComparison.Ordinal))
                    {
                        if (authority.State.TryGetEntity(other.Key, out EntityState oState) && oState.HitPoints > 0.0)
                        {
                            enemyPos = oState.Position;
                            break;
                        }
                    }
                }

                double dirX;
                double dirZ;
                if (enemyPos.HasValue)
                {
                    dirX = enemyPos.Value.X - bState.Position.X;
                    dirZ = enemyPos.Value.Z - bState.Position.Z;
                }
                else
                {
                    dirX = authority.State.MapWidth / 2.0 - bState.Position.X;
                    dirZ = authority.State.MapHeight / 2.0 - bState.Position.Z;
                }

                if (Math.Abs(dirX) + Math.Abs(dirZ) < 1.0)
                {
                    dirX = 1.0;
                    dirZ = 0.0;
                }

                double angle = Math.Atan2(dirZ, dirX);
                // Example: a footprint of 3 by 2 with grid size 16 gives (1.5 + 4.5) * 16 = 96
                // from the building centre. The result is clamped to stay at least 16 from each
                // map edge.
                double offsetDist = ((Math.Max(bDef.FootprintX, bDef.FootprintZ) / 2.0) + 4.5) * cs;
                
                double targetX = bState.Position.X + Math.Cos(angle) * offsetDist;
                double targetZ = bState.Position.Z + Math.Sin(angle) * offsetDist;
                targetX = Math.Min(authority.State.MapWidth - 16.0, Math.Max(16.0, targetX));
                targetZ = Math.Min(authority.State.MapHeight - 16.0, Math.Max(16.0, targetZ));
                target = new WorldPosition(targetX, 0.0, targetZ);
            }

            double rallyMinSpacingSq = unitRadius * 0.75 * (unitRadius * 0.75);
            ReadOnlyCollection<EntityState> allUnits = authority.State.SnapshotEntities();

            // A slot must be at least 12 from every edge, walkable for ground units when strict,
            // and clear of living units on the same layer. A stored rally point within 12 of an
            // edge therefore fails here, and the search moves into the rings.
            bool IsSlotFree(double candX, double candZ, bool strictWalkable)
            {
                if (candX < 12.0 || candX > authority.State.MapWidth - 12.0 ||
                    candZ < 12.0 || candZ > authority.State.MapHeight - 12.0)
                    return false;

                if (strictWalkable && !isAir)
                {
                    int cellRow;
                    int cellCol;
                    if (!occupancy.WorldToCell(candX, candZ, out cellRow, out cellCol) || !occupancy.IsVehicleWalkable(cellRow, cellCol))
                        return false;
                }

                for (int j = 0; j < allUnits.Count; j++)
                {
                    EntityState other = allUnits[j];
                    if (other.Key.Kind != EntityKind.Unit || other.HitPoints <= 0.0)
                        continue;

                    UnitDefinitions.TryGet(other.DefinitionId, out UnitDefinition? oDef);
                    bool otherIsAir = oDef != null && oDef.IsAir.GetValueOrDefault();
                    if (isAir != otherIsAir)
                        continue;

                    double dx = other.Position.X - candX;
                    double dz = other.Position.Z - candZ;
                    if ((dx * dx + dz * dz) < (rallyMinSpacingSq - 1e-9))
                        return false;
                }
                return true;
            }

            if (IsSlotFree(target.X, target.Z, strictWalkable: true))
                return target;

            // Up to four rings around the target, with ring times 6 points at a distance of ring
            // times the radius: 6, 12, 18 and 24 points, 60 in all. With radius 6, ring 2 holds 12
            // points 12 units out.
            for (int ring = 1; ring <= 4; ring++)
            {
                int ptsInRing = ring * 6;
                for (int slot = 0; slot < ptsInRing; slot++)
                {
                    double angle = (slot / (double)ptsInRing) * Math.PI * 2.0;
                    double tx = target.X + Math.Cos(angle) * (ring * unitRadius);
                    double tz = target.Z + Math.Sin(angle) * (ring * unitRadius);
                    if (IsSlotFree(tx, tz, strictWalkable: true))
                        return new WorldPosition(tx, 0.0, tz);
                }
            }

            // If no slot is free, the unadjusted target is returned even though it may be crowded
            // or unwalkable.
            return target;
        }

        /// <summary>
        /// Without a configured limit any spawn is allowed. Otherwise it counts living units, adds
        /// the passenger callback's value for each participating roster owner, adds count, and
        /// compares the total with the limit. An out-of-range callback value, an exception or an
        /// overflow refuses the spawn.
        /// </summary>
        private bool CanSpawnUnits(int count)
        {
            if (!options.UnitLimit.HasValue)
                return true;

            int liveUnits = 0;
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                if (entities[i].Key.Kind == EntityKind.Unit && entities[i].HitPoints > 0.0)
                    liveUnits++;
            }

            if (passengerCount != null)
            {
                try
                {
                    ReadOnlyCollection<RosterEntry> roster = authority.State.SnapshotRoster();
                    for (int i = 0; i < roster.Count; i++)
                    {
                        RosterEntry r = roster[i];
                        if (r == null || !r.Participating)
                            continue;
                        
                        int p = passengerCount.Invoke(r.Owner);
                        if (p < 0 || p > 16384)
                            return false;
                        
                        checked { liveUnits += p; }
                    }
                }
                catch { return false; }
            }

            try
            {
                int projected = checked(liveUnits + count);
                return projected <= options.UnitLimit.Value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts the owner's living units of this type plus queued items of this type in every
        /// queue whose building entity belongs to the owner. A captured building's queue therefore
        /// counts toward its new owner.
        /// </summary>
        private int LiveAndQueued(long owner, string unitType)
        {
            int count = 0;
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                EntityState e = entities[i];
                if (e.Key.Kind == EntityKind.Unit && e.HitPoints > 0.0 && e.Owner == owner && e.DefinitionId == unitType)
                    count++;
            }

            foreach (KeyValuePair<EntityKey, List<TrackedProductionItem>> kvp in queues)
            {
                if (authority.State.TryGetEntity(kvp.Key, out EntityState bState) && bState.Owner == owner)
                {
                    List<TrackedProductionItem> q = kvp.Value;
                    for (int i = 0; i < q.Count; i++)
                    {
                        if (q[i].UnitType == unitType)
                            count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// With tech unlocked everything passes. Otherwise the unit needs a tech entry, and the
        /// owner must have a built, living building of the producing type and of every prerequisite
        /// type; an unknown unit fails.
        /// </summary>
        private bool CheckTechCanProduce(long owner, string unitType)
        {
            if (HasTechUnlockFor(owner))
                return true;

            if (!TechDefinitions.TryGetUnit(unitType, out UnitTechDefinition? requirement))
                return false;

            if (!HasCompletedOwnBuilding(owner, requirement.ProducedAt))
                return false;

            for (int i = 0; i < requirement.Prerequisites.Count; i++)
            {
                if (!HasCompletedOwnBuilding(owner, requirement.Prerequisites[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only a built building of this owner whose entity still has hit points counts.
        /// </summary>
        private bool HasCompletedOwnBuilding(long owner, string buildingType)
        {
            ReadOnlyCollection<BuildingSnapshot> bList = buildingRules.SnapshotBuildings();
            for (int i = 0; i < bList.Count; i++)
            {
                BuildingSnapshot b = bList[i];
                if (b.Owner == owner && b.IsBuilt && string.Equals(b.DefinitionId, buildingType, StringComparison.Ordinal))
                {
                    if (authority.State.TryGetEntity(b.Key, out EntityState bState) && bState.HitPoints > 0.0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the unit name ordinally against the building's production list. A null
        /// definition or list means the building can produce nothing.
        /// </summary>
        private static bool BuildingCanProduce(BuildingDefinition bDef, string unitType)
        {
            if (bDef == null || bDef.CanProduce == null)
                return false;

            for (int i = 0; i < bDef.CanProduce.Count; i++)
            {
                if (string.Equals(bDef.CanProduce[i], unitType, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the unitType item whose 1-based position is closest to index1Based,
        /// or -1 if none matches. Example: queue A, B, A, A with index 3 and type A gives positions
        /// 1, 3 and 4 at distances 2, 0 and 1, so index 2. On a tie the earlier item wins because
        /// the comparison is strict.
        /// </summary>
        private static int FindNearestQueueItem(List<TrackedProductionItem> queue, int index1Based, string unitType)
        {
            int bestIndex = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < queue.Count; i++)
            {
                if (string.Equals(queue[i].UnitType, unitType, StringComparison.Ordinal))
                {
                    double dist = Math.Abs((i + 1) - index1Based);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIndex = i;
                    }
                }
            }
            return bestIndex;
        }
    }
}
