/*
 * Decides whether a building may be placed on the occupancy grid, carries out placement as a
 * reversible transaction, advances construction progress and queues completion notices. Most entry
 * points first check that this object, the match authority and the occupancy grid still share the
 * stamp captured at construction and that the match has not ended. Placement runs
 * CheckPlacementRules, which ends by planning where ground units standing on the footprint will be
 * moved. ExecutePlacementTransaction then reserves credits, adds the entity, claims the footprint,
 * moves those units and starts tracking the building, undoing completed steps if any step throws.
 * ConstructionTick, Reconcile and the snapshot and drain methods compare tracked buildings with
 * live entity state and drop those whose entity is gone or has no hit points, while the
 * isExecutingMutation flag turns away re-entrant calls during a mutation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Safe building placement and construction owner.
    /// </summary>
    public sealed class BuildingRules : ICommandHandler
    {
        /// <summary>
        /// A later building's footprint must have one of the owner's live buildings inside a
        /// rectangle extending this many cells beyond each side of it, once the owner has any
        /// building.
        /// </summary>
        private const int MaxBuildDistance = 3;
        /// <summary>
        /// Minimum world-space distance between a displaced unit's destination and any other ground
        /// unit or already chosen destination; it is compared as a square so no square root is
        /// needed.
        /// </summary>
        private const double GroundUnitSpacing = 6.0;
        private const double GroundUnitSpacingSq = GroundUnitSpacing * GroundUnitSpacing;
        /// <summary>
        /// Cap on flood-fill dequeues shared by all overlapping units in one PlanDisplacement call;
        /// exceeding it fails the whole plan and so refuses the placement.
        /// </summary>
        private const int MaxDisplacementWorkBudget = 4096;

        /// <summary>
        /// Per-building record kept beside the authority's entity: grid origin and footprint are
        /// fixed at creation, while progress and flags change as construction advances. Owner and
        /// hit points are not stored here; they are read from the authority each time.
        /// </summary>
        private sealed class TrackedBuilding
        {
            public EntityKey Key { get; }
            public string DefinitionId { get; }
            public int GridX { get; }
            public int GridZ { get; }
            public int FootprintX { get; }
            public int FootprintZ { get; }
            public bool IsBuilt { get; set; }
            public double BuildProgress { get; set; }
            /// <summary>
            /// Set once a completion record has been queued or passed over, so ConstructionTick
            /// handles at most one completion per building.
            /// </summary>
            public bool CompletionEmitted { get; set; }

            public TrackedBuilding(EntityKey key, string definitionId, int gridX, int gridZ, int fx, int fz, bool isBuilt, double progress)
            {
                Key = key;
                DefinitionId = definitionId;
                GridX = gridX;
                GridZ = gridZ;
                FootprintX = fx;
                FootprintZ = fz;
                IsBuilt = isBuilt;
                BuildProgress = progress;
                // Buildings created already built start with this true, so ConstructionTick never
                // queues them; instant normal placements are queued by ExecutePlacementTransaction
                // instead, and starting buildings are not queued at all.
                CompletionEmitted = isBuilt;
            }
        }

        /// <summary>
        /// A ground unit chosen for relocation, paired with its target position; Unit holds the
        /// state read from the entity snapshot, which is used both to write the move and to restore
        /// the unit on rollback.
        /// </summary>
        private readonly struct DisplacementPlan
        {
            public EntityState Unit { get; }
            public WorldPosition Destination { get; }
            public DisplacementPlan(EntityState unit, WorldPosition destination)
            {
                Unit = unit;
                Destination = destination;
            }
        }

        /// <summary>
        /// Match stamp at construction; IsValid, Validate, Commit and the transaction compare
        /// against it, so the object stops working once the authority or grid moves to another
        /// match or epoch.
        /// </summary>
        private readonly MatchStamp initialStamp;
        private readonly MatchAuthority authority;
        private readonly OccupancyGrid occupancy;
        private readonly IBuildingBudget budget;
        private readonly BuildingRulesOptions options;
        /// <summary>
        /// Optional live check for resource cells, consulted in addition to the fixed resource
        /// fields from the grid blueprint.
        /// </summary>
        private readonly Func<int, int, bool>? isResourceCell;
        /// <summary>
        /// Row-major cell indices (z * GridWidth + x) of the blueprint's resource field cells,
        /// built once in the constructor.
        /// </summary>
        private readonly HashSet<int> resourceCellIndices = new HashSet<int>();
        private readonly Dictionary<EntityKey, TrackedBuilding> trackedBuildings = new Dictionary<EntityKey, TrackedBuilding>();
        /// <summary>
        /// Maps an occupant id found in an occupancy cell to its building; the id is the created
        /// entity key's Id, which is also what TryReserveFootprint writes into the footprint cells.
        /// </summary>
        private readonly Dictionary<long, TrackedBuilding> occupantToBuilding = new Dictionary<long, TrackedBuilding>();
        /// <summary>
        /// Pending completion notices, filled by ExecutePlacementTransaction and ConstructionTick,
        /// filtered by PurgeInvalidCompletions and emptied by DrainCompletions.
        /// </summary>
        private readonly Queue<BuildingCompletionRecord> completionQueue = new Queue<BuildingCompletionRecord>();

        /// <summary>
        /// Cleared by Invalidate; nothing in this class sets it back to true, so an invalidated
        /// instance stays unusable.
        /// </summary>
        private bool isValid = true;
        /// <summary>
        /// True while a transaction, construction tick, ownership transfer or destroy is running;
        /// Invalidate ignores calls during this window and most public methods return false or
        /// throw.
        /// </summary>
        private bool isExecutingMutation;

        /// <summary>
        /// Once TrySetSandboxPolicy succeeds, these three fields replace the policy from options
        /// for IsInstantFor and HasTechUnlockFor.
        /// </summary>
        private bool sandboxPolicyOverridden;
        private bool sandboxInstant;
        private bool sandboxUnlockTech;

        public MatchStamp Stamp => initialStamp;
        public MatchAuthority Authority => authority;
        public OccupancyGrid Occupancy => occupancy;
        public IBuildingBudget Budget => budget;
        public BuildingRulesOptions Options => options;
        public int BuildingCount => trackedBuildings.Count;

        /// <summary>
        /// Without an override this defers to options; with one, instant build applies only if the
        /// sandbox flag is set and owner equals the configured SandboxOwner, so every other owner
        /// gets false.
        /// </summary>
        public bool IsInstantFor(long owner)
        {
            if (!sandboxPolicyOverridden)
            {
                return options.IsInstantFor(owner);
            }

            if (sandboxInstant)
            {
                return options.SandboxOwner.HasValue && options.SandboxOwner.Value == owner;
            }
            return false;
        }

        /// <summary>
        /// Same shape as IsInstantFor: an override limits the tech unlock to the configured sandbox
        /// owner, and a cleared flag turns it off for everyone.
        /// </summary>
        public bool HasTechUnlockFor(long owner)
        {
            if (!sandboxPolicyOverridden)
            {
                return options.HasTechUnlockFor(owner);
            }

            if (sandboxUnlockTech)
            {
                return options.SandboxOwner.HasValue && options.SandboxOwner.Value == owner;
            }
            return false;
        }

        /// <summary>
        /// True only while the local flag holds, the grid reports itself valid, both authority and
        /// grid still carry the initial stamp, and the phase is not Ended; it is re-evaluated on
        /// every read.
        /// </summary>
        public bool IsValid => isValid
            && occupancy.IsValid
            && authority.State.Stamp.Equals(initialStamp)
            && occupancy.Stamp.Equals(initialStamp)
            && authority.State.Phase != MatchPhase.Ended;

        /// <summary>
        /// Requires a non-null authority, grid and budget whose stamps and grid and map dimensions
        /// agree; options default to BuildingRulesOptions.Default.
        /// </summary>
        public BuildingRules(
            MatchAuthority authority,
            OccupancyGrid occupancy,
            IBuildingBudget budget,
            BuildingRulesOptions? options = null,
            Func<int, int, bool>? isResourceCell = null)
        {
            if (authority is null) throw new ArgumentNullException(nameof(authority));
            if (occupancy is null) throw new ArgumentNullException(nameof(occupancy));
            if (budget is null) throw new ArgumentNullException(nameof(budget));
            if (!authority.State.Stamp.Equals(occupancy.Stamp))
            {
                throw new ArgumentException("OccupancyGrid stamp must match MatchAuthority stamp.", nameof(occupancy));
            }
            if (authority.State.GridWidth != occupancy.GridWidth ||
                authority.State.GridHeight != occupancy.GridHeight ||
                !authority.State.MapWidth.Equals(occupancy.MapWidth) ||
                !authority.State.MapHeight.Equals(occupancy.MapHeight))
            {
                throw new ArgumentException("OccupancyGrid dimensions must match MatchState map dimensions.", nameof(occupancy));
            }

            this.initialStamp = authority.State.Stamp;
            this.authority = authority;
            this.occupancy = occupancy;
            this.budget = budget;
            this.options = options ?? BuildingRulesOptions.Default;
            this.isResourceCell = isResourceCell;

            // Resource field cells come from the blueprint, so their indices are cached here; the
            // live callback covers cells that are resources at query time.
            int width = occupancy.GridWidth;
            foreach (ResourceFieldCell cell in occupancy.Blueprint.ResourceFields)
            {
                resourceCellIndices.Add(cell.CellZ * width + cell.CellX);
            }

            // When the authority reports its identity invalidated, this instance invalidates
            // itself and drops all tracked state.
            authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        /// <summary>
        /// Drops tracked buildings, the occupant map, queued completions and any sandbox override,
        /// and marks the instance invalid. During a mutation the call is ignored so a running
        /// transaction is not cleared halfway; IsValid can still turn false through its stamp and
        /// phase checks.
        /// </summary>
        public void Invalidate()
        {
            if (isExecutingMutation)
            {
                return;
            }
            isValid = false;
            sandboxPolicyOverridden = false;
            sandboxInstant = false;
            sandboxUnlockTech = false;
            trackedBuildings.Clear();
            occupantToBuilding.Clear();
            completionQueue.Clear();
        }

        /// <summary>
        /// Allowed only in a Sandbox match, for the owner named in options.SandboxOwner, when that
        /// owner is a participating Human on the roster and the expected stamp is both the initial
        /// stamp and current on the authority.
        /// </summary>
        public bool CanSetSandboxPolicy(MatchStamp expected, long owner)
        {
            if (isExecutingMutation || !IsValid)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (authority.State.Kind != MatchKind.Sandbox)
            {
                return false;
            }
            if (!options.SandboxOwner.HasValue || options.SandboxOwner.Value != owner)
            {
                return false;
            }
            if (!authority.State.TryGetPlayer(owner, out RosterEntry entry) || entry.Namespace != ActorNamespace.Human)
            {
                return false;
            }
            return entry.Participating;
        }

        /// <summary>
        /// Sets both flags together; a later call replaces earlier values, and within this class
        /// only Invalidate clears the override.
        /// </summary>
        public bool TrySetSandboxPolicy(MatchStamp expected, long owner, bool unlockTech, bool instant)
        {
            if (!CanSetSandboxPolicy(expected, owner))
            {
                return false;
            }

            sandboxPolicyOverridden = true;
            sandboxUnlockTech = unlockTech;
            sandboxInstant = instant;
            return true;
        }

        /// <summary>
        /// Non-throwing counterpart of Commit: the same context checks, returning InvalidPlacement
        /// for any failed context check and otherwise the refusal from CheckPlacementRules.
        /// </summary>
        public SafeRefusal Validate(CommandExecution execution)
        {
            if (!IsValid || execution == null || execution.Request == null || execution.Actor == null)
            {
                return SafeRefusal.InvalidPlacement;
            }
            // Reference comparison: the execution must carry the very state object the authority
            // holds, not an equal copy.
            if (execution.State != authority.State)
            {
                return SafeRefusal.InvalidPlacement;
            }
            // MatchUid is compared ordinally and the epoch exactly, so a request from another
            // match or another epoch is refused.
            if (!string.Equals(execution.Request.MatchUid, initialStamp.MatchUid, StringComparison.Ordinal) ||
                execution.Request.Epoch != initialStamp.Epoch)
            {
                return SafeRefusal.InvalidPlacement;
            }
            if (authority.State.Phase != MatchPhase.Running)
            {
                return SafeRefusal.InvalidPlacement;
            }
            if (!authority.Admitted(execution.Actor))
            {
                return SafeRefusal.InvalidPlacement;
            }
            if (!authority.State.TryGetPlayer(execution.Actor.Owner, out RosterEntry actorEntry) || !actorEntry.Participating)
            {
                return SafeRefusal.InvalidPlacement;
            }
            if (execution.Request.Kind != CommandKind.PlaceBuilding)
            {
                return SafeRefusal.InvalidPlacement;
            }
            CommandPayload? payload = execution.Request.Payload;
            if (payload == null || string.IsNullOrEmpty(payload.Definition))
            {
                return SafeRefusal.InvalidPlacement;
            }

            return CheckPlacementRules(execution.Actor.Owner, payload.Definition, payload.GridX, payload.GridZ, isStartingPlacement: false, out _);
        }

        /// <summary>
        /// Repeats every Validate check but throws, so a command that passed validation yet has
        /// gone stale is not applied. The displacement plan computed here, not one from Validate,
        /// is what the transaction uses.
        /// </summary>
        public void Commit(CommandExecution execution)
        {
            if (isExecutingMutation)
            {
                throw new InvalidOperationException("Re-entrant mutation not permitted during building placement.");
            }
            if (!IsValid || execution == null || execution.Request == null || execution.Actor == null)
            {
                throw new InvalidOperationException("Invalid or stale building rules execution context.");
            }
            if (execution.State != authority.State)
            {
                throw new InvalidOperationException("Execution state does not match authority state.");
            }
            if (!string.Equals(execution.Request.MatchUid, initialStamp.MatchUid, StringComparison.Ordinal) ||
                execution.Request.Epoch != initialStamp.Epoch)
            {
                throw new InvalidOperationException("Mismatched or foreign match uid or epoch.");
            }
            if (authority.State.Phase != MatchPhase.Running)
            {
                throw new InvalidOperationException("Commands can only be committed during Running match phase.");
            }
            if (!authority.Admitted(execution.Actor))
            {
                throw new InvalidOperationException("Actor context is not admitted for execution.");
            }
            if (!authority.State.TryGetPlayer(execution.Actor.Owner, out RosterEntry actorEntry) || !actorEntry.Participating)
            {
                throw new InvalidOperationException("Owner is unknown or not participating.");
            }
            if (execution.Request.Kind != CommandKind.PlaceBuilding)
            {
                throw new InvalidOperationException("Unexpected command kind for building placement.");
            }
            CommandPayload? payload = execution.Request.Payload;
            if (payload == null || string.IsNullOrEmpty(payload.Definition))
            {
                throw new InvalidOperationException("Missing placement payload.");
            }

            // Plans are recomputed against current unit positions; any refusal at this point
            // aborts before credits, entity or grid change.
            SafeRefusal refusal = CheckPlacementRules(execution.Actor.Owner, payload.Definition, payload.GridX, payload.GridZ, isStartingPlacement: false, out List<DisplacementPlan>? plans);
            if (refusal != SafeRefusal.None)
            {
                throw new InvalidOperationException($"Building placement validation failed with refusal: {refusal}");
            }

            // Refuses before any change when the grid revision is above the same ceiling
            // ExecutePlacementTransaction enforces.
            if (occupancy.Revision > 9007199254740989L)
            {
                throw new InvalidOperationException("OccupancyGrid revision exhausted; cannot guarantee safe rollback headroom.");
            }

            // The non-Try lookup is used because CheckPlacementRules has just confirmed through
            // TryBuildingFor that the definition exists for this owner's faction.
            BuildingDefinition def = FactionCatalog.Building(FactionCatalog.FactionOf(authority.State, execution.Actor.Owner), payload.Definition);
            ExecutePlacementTransaction(execution.Actor.Owner, def, payload.GridX, payload.GridZ, isStarting: false, plans);
        }

        /// <summary>
        /// Query-only check that also works outside the Running phase, as long as the match has not
        /// ended; refusal stays InvalidPlacement for context failures and otherwise reports the
        /// first rule that failed. Owner 0 skips the roster lookup.
        /// </summary>
        public bool CanPlaceAt(long owner, string buildingType, int gridX, int gridZ, out SafeRefusal refusal)
        {
            refusal = SafeRefusal.InvalidPlacement;
            if (!IsValid || authority.State.Phase == MatchPhase.Ended)
            {
                return false;
            }
            if (owner != 0L && (!authority.State.TryGetPlayer(owner, out RosterEntry entry) || !entry.Participating))
            {
                return false;
            }

            refusal = CheckPlacementRules(owner, buildingType, gridX, gridZ, isStartingPlacement: false, out _);
            return refusal == SafeRefusal.None;
        }

        /// <summary>
        /// Requires the Running phase even though TryCreateStartingBuilding also accepts Lobby;
        /// starting placement skips prerequisites, credits, the gap and proximity rules but keeps
        /// bounds, footprint and displacement checks.
        /// </summary>
        public bool CanPlaceStartingAt(long owner, string buildingType, int gridX, int gridZ)
        {
            if (isExecutingMutation || !IsValid || authority.State.Phase != MatchPhase.Running)
            {
                return false;
            }
            if (owner != 0L && (!authority.State.TryGetPlayer(owner, out RosterEntry entry) || !entry.Participating))
            {
                return false;
            }
            if (!FactionCatalog.TryBuildingFor(authority.State, owner, buildingType, out _))
            {
                return false;
            }
            if (occupancy.Revision > 9007199254740989L)
            {
                return false;
            }
            return CheckPlacementRules(owner, buildingType, gridX, gridZ, isStartingPlacement: true, out _) == SafeRefusal.None;
        }

        /// <summary>
        /// Creates a pre-built building at no cost, in the Lobby or Running phase. Returns false
        /// without change if any check fails and otherwise the key's validity; a throw from the
        /// transaction is rolled back and then reaches the caller.
        /// </summary>
        public bool TryCreateStartingBuilding(long owner, string buildingType, int gridX, int gridZ, out EntityKey key)
        {
            key = default;
            if (isExecutingMutation)
            {
                return false;
            }
            if (!IsValid || authority.State.Phase == MatchPhase.Ended)
            {
                return false;
            }
            if (authority.State.Phase != MatchPhase.Lobby && authority.State.Phase != MatchPhase.Running)
            {
                return false;
            }
            if (!FactionCatalog.TryBuildingFor(authority.State, owner, buildingType, out BuildingDefinition def))
            {
                return false;
            }
            if (owner != 0L && (!authority.State.TryGetPlayer(owner, out RosterEntry entry) || !entry.Participating))
            {
                return false;
            }
            // The limit counts every tracked building, not just this owner's, and is checked again
            // inside CheckPlacementRules.
            if (options.BuildingLimit.HasValue && trackedBuildings.Count >= options.BuildingLimit.Value)
            {
                return false;
            }
            if (CheckPlacementRules(owner, buildingType, gridX, gridZ, isStartingPlacement: true, out List<DisplacementPlan>? plans) != SafeRefusal.None)
            {
                return false;
            }
            if (occupancy.Revision > 9007199254740989L)
            {
                return false;
            }

            key = ExecutePlacementTransaction(owner, def, gridX, gridZ, isStarting: true, plans);
            return key.IsValid;
        }

        /// <summary>
        /// No callback means no live resources; a callback that throws is treated as a resource
        /// cell, so the placement is refused.
        /// </summary>
        private bool LiveResourceAt(int cx, int cz)
        {
            if (isResourceCell is null)
            {
                return false;
            }
            try
            {
                return isResourceCell(cx, cz);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Rules run in a fixed order, so the refusal names the first failure: unknown definition,
        /// building limit, then for normal placements the ConstructionYard and neutral-prerequisite
        /// bans, prerequisites and credits, then bounds, footprint cells, the one-cell gap,
        /// proximity and finally unit displacement. plans is set only when displacement planning is
        /// reached.
        /// </summary>
        private SafeRefusal CheckPlacementRules(
            long owner,
            string buildingType,
            int gridX,
            int gridZ,
            bool isStartingPlacement,
            out List<DisplacementPlan>? plans)
        {
            plans = null;

            if (!FactionCatalog.TryBuildingFor(authority.State, owner, buildingType, out BuildingDefinition def))
            {
                return SafeRefusal.InvalidPlacement;
            }

            if (options.BuildingLimit.HasValue && trackedBuildings.Count >= options.BuildingLimit.Value)
            {
                return SafeRefusal.BuildingLimit;
            }

            // Normal placements cannot create a ConstructionYard or any definition whose
            // prerequisite is the neutral marker; those can only come from starting placement.
            if (!isStartingPlacement)
            {
                if (string.Equals(buildingType, "ConstructionYard", StringComparison.Ordinal))
                {
                    return SafeRefusal.MissingPrerequisites;
                }
                if (string.Equals(def.Prerequisite, "__neutral__", StringComparison.Ordinal))
                {
                    return SafeRefusal.MissingPrerequisites;
                }
                // Without a tech unlock the owner needs a completed, live ConstructionYard of its
                // own plus a completed, live building of each listed prerequisite type.
                if (!HasTechUnlockFor(owner))
                {
                    if (!HasCompletedOwnBuilding(owner, "ConstructionYard"))
                    {
                        return SafeRefusal.MissingPrerequisites;
                    }
                    foreach (string prereq in def.Prerequisites)
                    {
                        if (!HasCompletedOwnBuilding(owner, prereq))
                        {
                            return SafeRefusal.MissingPrerequisites;
                        }
                    }
                }
                // Credits are only checked here; they are reserved and spent in
                // ExecutePlacementTransaction.
                if (!budget.HasCredits(owner, def.Cost))
                {
                    return SafeRefusal.InsufficientCredits;
                }
            }

            int fx = def.FootprintX;
            int fz = def.FootprintZ;

            // The origin must lie inside the grid, and the footprint test compares against the
            // remaining width and height instead of adding, so gridX + fx cannot overflow.
            // Example: width 64, gridX 62, fx 3 gives 3 > 2 and is refused.
            if (gridX < 0 || gridZ < 0 || gridX >= occupancy.GridWidth || gridZ >= occupancy.GridHeight)
            {
                return SafeRefusal.InvalidPlacement;
            }
            if (fx <= 0 || fz <= 0 || fx > occupancy.GridWidth - gridX || fz > occupancy.GridHeight - gridZ)
            {
                return SafeRefusal.InvalidPlacement;
            }

            int width = occupancy.GridWidth;
            // Every footprint cell must be statically walkable, not a blueprint or live resource
            // cell, not occupied and not vehicle-blocked.
            for (int z = gridZ; z < gridZ + fz; z++)
            {
                for (int x = gridX; x < gridX + fx; x++)
                {
                    if (!occupancy.IsStaticWalkable(x, z))
                    {
                        return SafeRefusal.InvalidPlacement;
                    }
                    if (resourceCellIndices.Contains(z * width + x) || LiveResourceAt(x, z))
                    {
                        return SafeRefusal.InvalidPlacement;
                    }
                    if (occupancy.TryGetOccupant(x, z, out _))
                    {
                        return SafeRefusal.InvalidPlacement;
                    }
                    if (occupancy.IsVehicleBlocked(x, z))
                    {
                        return SafeRefusal.InvalidPlacement;
                    }
                }
            }

            if (!isStartingPlacement)
            {
                // Except for walls, the ring one cell wide around the footprint must also be free
                // of occupants, keeping a gap between buildings; ring cells outside the grid are
                // skipped.
                if (!string.Equals(buildingType, "Wall", StringComparison.Ordinal))
                {
                    for (int z = gridZ - 1; z <= gridZ + fz; z++)
                    {
                        for (int x = gridX - 1; x <= gridX + fx; x++)
                        {
                            if (occupancy.IsInBounds(x, z) && occupancy.TryGetOccupant(x, z, out _))
                            {
                                return SafeRefusal.InvalidPlacement;
                            }
                        }
                    }
                }

                // An owner's first live building may go anywhere that passes the other rules;
                // later ones must lie within MaxBuildDistance of a live building they own.
                if (CountOwnAliveBuildings(owner) > 0 && !HasNearbyOwnBuilding(owner, gridX, gridZ, fx, fz))
                {
                    return SafeRefusal.InvalidPlacement;
                }
            }
            // Runs last because it is the costliest step; a false result means some ground unit on
            // the footprint has no acceptable reachable spot.
            if (!PlanDisplacement(gridX, gridZ, fx, fz, out plans))
            {
                return SafeRefusal.InvalidPlacement;
            }

            return SafeRefusal.None;
        }

        /// <summary>
        /// Linear scan of tracked buildings; owner and hit points come from the authority, so a
        /// captured or destroyed building no longer counts.
        /// </summary>
        private bool HasCompletedOwnBuilding(long owner, string buildingType)
        {
            foreach (KeyValuePair<EntityKey, TrackedBuilding> kvp in trackedBuildings)
            {
                TrackedBuilding building = kvp.Value;
                if (string.Equals(building.DefinitionId, buildingType, StringComparison.Ordinal)
                    && building.IsBuilt
                    && authority.State.TryGetEntity(building.Key, out EntityState state)
                    && state.HitPoints > 0
                    && state.Owner == owner)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts tracked buildings whose entity exists with positive hit points and belongs to
        /// owner, whether or not construction has finished.
        /// </summary>
        private int CountOwnAliveBuildings(long owner)
        {
            int count = 0;
            foreach (KeyValuePair<EntityKey, TrackedBuilding> kvp in trackedBuildings)
            {
                TrackedBuilding building = kvp.Value;
                if (authority.State.TryGetEntity(building.Key, out EntityState state)
                    && state.HitPoints > 0
                    && state.Owner == owner)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Scans the footprint expanded by MaxBuildDistance on every side, e.g. a 2x2 footprint at
        /// (10,10) scans x and z from 7 to 14. Occupants that are not tracked buildings are
        /// ignored.
        /// </summary>
        private bool HasNearbyOwnBuilding(long owner, int gridX, int gridZ, int fx, int fz)
        {
            int minScanX = gridX - MaxBuildDistance;
            int maxScanX = gridX + fx - 1 + MaxBuildDistance;
            int minScanZ = gridZ - MaxBuildDistance;
            int maxScanZ = gridZ + fz - 1 + MaxBuildDistance;

            for (int z = minScanZ; z <= maxScanZ; z++)
            {
                for (int x = minScanX; x <= maxScanX; x++)
                {
                    if (occupancy.IsInBounds(x, z) && occupancy.TryGetOccupant(x, z, out long occupantId))
                    {
                        if (occupantToBuilding.TryGetValue(occupantId, out TrackedBuilding tracked) &&
                            authority.State.TryGetEntity(tracked.Key, out EntityState state) &&
                            state.HitPoints > 0 &&
                            state.Owner == owner)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Produces one destination per ground unit standing on the footprint: units are split into
        /// overlaps and background, and each overlap gets the nearest acceptable cell reachable
        /// from its own cell. Returns false if any unit has no destination or the work budget runs
        /// out.
        /// </summary>
        private bool PlanDisplacement(int gridX, int gridZ, int fx, int fz, out List<DisplacementPlan> plans)
        {
            plans = new List<DisplacementPlan>();
            ReadOnlyCollection<EntityState> snapshot = authority.State.SnapshotEntities();

            List<EntityState> overlaps = new List<EntityState>();
            List<EntityState> background = new List<EntityState>();
            for (int i = 0; i < snapshot.Count; i++)
            {
                EntityState state = snapshot[i];
                // Only units are considered; air units with a known definition are skipped, and a
                // ground unit whose position does not map to a cell is treated as background.
                if (state.Key.Kind == EntityKind.Unit)
                {
                    if (UnitDefinitions.TryGet(state.DefinitionId, out UnitDefinition u) && u.IsAir == true)
                    {
                        continue;
                    }
                    if (occupancy.WorldToCell(state.Position.X, state.Position.Z, out int cx, out int cz) &&
                        cx >= gridX && cx < gridX + fx && cz >= gridZ && cz < gridZ + fz)
                    {
                        overlaps.Add(state);
                    }
                    else
                    {
                        background.Add(state);
                    }
                }
            }

            if (overlaps.Count == 0)
            {
                return true;
            }

            // Sorting by key Id fixes the order in which overlaps claim destinations, so equal
            // inputs give equal plans regardless of snapshot order.
            overlaps.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));

            // The search radius grows with footprint size, e.g. a 3x2 footprint gives 11 cells;
            // the flood fill is clamped to this window around the footprint and to the grid.
            int maxRadius = Math.Max(fx, fz) + 8;
            int width = occupancy.GridWidth;
            int height = occupancy.GridHeight;
            int computationBudget = 0;

            Dictionary<int, HashSet<int>> componentCache = new Dictionary<int, HashSet<int>>();
            int searchMinX = Math.Max(0, gridX - maxRadius);
            int searchMaxX = Math.Min(width - 1, gridX + fx - 1 + maxRadius);
            int searchMinZ = Math.Max(0, gridZ - maxRadius);
            int searchMaxZ = Math.Min(height - 1, gridZ + fz - 1 + maxRadius);

            int[,] fourNeighbours = new int[,]
            {
                { 1, 0 },
                { -1, 0 },
                { 0, 1 },
                { 0, -1 }
            };

            for (int i = 0; i < overlaps.Count; i++)
            {
                EntityState unit = overlaps[i];
                // This conversion already succeeded when the unit was classified as an overlap, so
                // its result is not rechecked.
                occupancy.WorldToCell(unit.Position.X, unit.Position.Z, out int unitCx, out int unitCz);
                int unitStartIndex = unitCz * width + unitCx;

                // Every cell of a filled region maps to the same set in componentCache, so a later
                // unit starting inside it reuses the fill instead of spending budget again.
                if (!componentCache.TryGetValue(unitStartIndex, out HashSet<int>? component))
                {
                    component = new HashSet<int>();
                    Queue<Tuple<int, int>> queue = new Queue<Tuple<int, int>>();
                    component.Add(unitStartIndex);
                    queue.Enqueue(Tuple.Create(unitCx, unitCz));

                    while (queue.Count > 0)
                    {
                        // Each dequeue costs one unit of the budget shared across all overlapping
                        // units; running out fails the whole plan.
                        if (++computationBudget > MaxDisplacementWorkBudget)
                        {
                            return false;
                        }

                        Tuple<int, int> current = queue.Dequeue();
                        int x = current.Item1;
                        int z = current.Item2;

                        for (int n = 0; n < 4; n++)
                        {
                            int nx = x + fourNeighbours[n, 0];
                            int nz = z + fourNeighbours[n, 1];
                            if (nx < searchMinX || nx > searchMaxX || nz < searchMinZ || nz > searchMaxZ)
                            {
                                continue;
                            }
                            int ni = nz * width + nx;
                            if (component.Contains(ni))
                            {
                                continue;
                            }
                            // Static obstacles and cells holding a non-zero occupant stop the
                            // fill; the footprint cells are still empty here, so the fill can pass
                            // across them.
                            bool blocked = !occupancy.IsStaticWalkable(nx, nz);
                            if (!blocked && occupancy.TryGetOccupant(nx, nz, out long occ) && occ != 0)
                            {
                                blocked = true;
                            }
                            if (!blocked)
                            {
                                component.Add(ni);
                                queue.Enqueue(Tuple.Create(nx, nz));
                            }
                        }
                    }

                    foreach (int cell in component)
                    {
                        componentCache[cell] = component;
                    }
                }

                WorldPosition? bestDest = null;
                // Searches square rings of growing radius around the unit; the check below keeps
                // only cells on each ring's edge, so nearer rings win. Within a ring cells are
                // tried with dx then dz ascending, and the first acceptable one is taken.
                for (int r = 1; r <= maxRadius && bestDest == null; r++)
                {
                    for (int dx = -r; dx <= r && bestDest == null; dx++)
                    {
                        for (int dz = -r; dz <= r && bestDest == null; dz++)
                        {
                            if (Math.Abs(dx) != r && Math.Abs(dz) != r)
                            {
                                continue;
                            }

                            int nx = unitCx + dx;
                            int nz = unitCz + dz;

                            // A destination may not lie on the footprint itself, even though
                            // footprint cells belong to the reachable region.
                            if (nx >= gridX && nx < gridX + fx && nz >= gridZ && nz < gridZ + fz)
                            {
                                continue;
                            }
                            if (!occupancy.IsInBounds(nx, nz) || !component.Contains(nz * width + nx))
                            {
                                continue;
                            }
                            if (!occupancy.IsStaticWalkable(nx, nz))
                            {
                                continue;
                            }
                            if (occupancy.TryGetOccupant(nx, nz, out _))
                            {
                                continue;
                            }

                            if (!occupancy.CellToWorld(nx, nz, out WorldPosition wp))
                            {
                                continue;
                            }

                            double candX = wp.X;
                            double candZ = wp.Z;

                            // The candidate must be at least GroundUnitSpacing from every
                            // background unit; the tiny tolerance lets a distance of exactly 6
                            // pass. Example: a unit 5 units away gives 25 < 36 and rejects the
                            // cell.
                            bool clear = true;
                            for (int j = 0; j < background.Count; j++)
                            {
                                double dxP = background[j].Position.X - candX;
                                double dzP = background[j].Position.Z - candZ;
                                if (dxP * dxP + dzP * dzP < GroundUnitSpacingSq - 0.000001)
                                {
                                    clear = false;
                                    break;
                                }
                            }
                            if (!clear)
                            {
                                continue;
                            }

                            // Destinations already chosen for earlier overlaps are checked the
                            // same way, so two displaced units are not sent closer together than
                            // the spacing.
                            for (int j = 0; j < plans.Count; j++)
                            {
                                double dxP = plans[j].Destination.X - candX;
                                double dzP = plans[j].Destination.Z - candZ;
                                if (dxP * dxP + dzP * dzP < GroundUnitSpacingSq - 0.000001)
                                {
                                    clear = false;
                                    break;
                                }
                            }
                            if (!clear)
                            {
                                continue;
                            }

                            // Only X and Z come from the cell; the unit keeps its own height.
                            bestDest = new WorldPosition(candX, unit.Position.Y, candZ);
                        }
                    }
                }

                // One unit without a destination fails the whole placement, and the resulting
                // refusal means the partial plans are never executed.
                if (bestDest == null)
                {
                    return false;
                }

                plans.Add(new DisplacementPlan(unit, bestDest.Value));
            }

            return true;
        }

        /// <summary>
        /// Applies a placement in order: revision and queue-capacity checks, credit reservation,
        /// entity creation, footprint claim, reservation commit, unit moves, tracking and
        /// completion queueing. If any step throws, the catch undoes completed steps and rethrows;
        /// the mutation flag covers the whole run and is cleared in finally.
        /// </summary>
        private EntityKey ExecutePlacementTransaction(
            long owner,
            BuildingDefinition def,
            int gridX,
            int gridZ,
            bool isStarting,
            List<DisplacementPlan>? plans)
        {
            isExecutingMutation = true;
            IBuildingReservation? reservation = null;
            bool footprintReserved = false;
            bool reservationCommitted = false;
            EntityKey createdKey = default;

            List<Tuple<EntityKey, EntityState>> rollbackLog = new List<Tuple<EntityKey, EntityState>>();

            try
            {
                long revBefore = occupancy.Revision;
                if (revBefore > 9007199254740989L)
                {
                    throw new InvalidOperationException("OccupancyGrid revision exhausted.");
                }

                // Starting buildings, owners with instant build and definitions with no build time
                // are created complete with progress 1.
                bool instant = isStarting || IsInstantFor(owner) || def.BuildTime <= 0.0;
                // Instant normal placements queue a completion record directly, so the queue's cap
                // is checked before anything changes.
                if (instant && !isStarting && completionQueue.Count >= 16384)
                {
                    throw new InvalidOperationException("Completion queue capacity exhausted.");
                }

                // Starting buildings and free definitions skip the budget entirely, leaving
                // reservation null.
                if (!isStarting && def.Cost > 0.0)
                {
                    if (!budget.TryReserve(initialStamp, owner, def.Cost, out reservation))
                    {
                        if (reservation != null)
                        {
                            try { reservation.Cancel(); } catch { /* ignore */ }
                            try { reservation.Dispose(); } catch { /* ignore */ }
                        }
                        throw new InvalidOperationException("Budget rejected reservation.");
                    }
                    if (reservation == null)
                    {
                        throw new InvalidOperationException("Budget returned true but null reservation.");
                    }
                    // The returned token must be active, uncommitted, for this stamp and owner,
                    // and for the definition's cost within a tiny tolerance; otherwise it is
                    // cancelled and disposed before throwing.
                    if (!reservation.IsActive || reservation.IsCommitted || !reservation.Stamp.Equals(initialStamp) || reservation.Owner != owner || Math.Abs(reservation.Amount - def.Cost) > 0.000001)
                    {
                        try { reservation.Cancel(); } catch { /* ignore */ }
                        try { reservation.Dispose(); } catch { /* ignore */ }
                        throw new InvalidOperationException("Invalid or foreign reservation token returned by budget.");
                    }
                    // The budget call may run code outside this class; if the stamp, phase or grid
                    // revision changed meanwhile, earlier checks no longer hold and the placement
                    // is abandoned.
                    if (!authority.State.Stamp.Equals(initialStamp) || authority.State.Phase != MatchPhase.Running ||
                        !occupancy.Stamp.Equals(initialStamp) || occupancy.Revision != revBefore)
                    {
                        try { reservation.Cancel(); } catch { /* ignore */ }
                        try { reservation.Dispose(); } catch { /* ignore */ }
                        throw new InvalidOperationException("State or occupancy grid modified during budget callback.");
                    }
                }

                int fx = def.FootprintX;
                int fz = def.FootprintZ;
                // The world position is the footprint's centre at height 0: e.g. gridX 4, fx 3 and
                // GridSize 2 give (4 + 1.5) * 2 = 11.
                double worldX = (gridX + fx / 2.0) * occupancy.GridSize;
                double worldZ = (gridZ + fz / 2.0) * occupancy.GridSize;
                WorldPosition pos = new WorldPosition(worldX, 0.0, worldZ);

                // The building starts at full hit points; createdKey stays default if the add
                // fails, so the catch removes nothing.
                if (!authority.TryAddEntity(EntityKind.Building, def.Id, owner, pos, def.Hp, def.Hp, 0.0, out createdKey))
                {
                    throw new InvalidOperationException("Entity capacity exhausted or authority rejected building addition.");
                }

                // Footprint cells are stamped with the new entity's Id, which is how
                // occupantToBuilding and HasNearbyOwnBuilding find the building later.
                if (!occupancy.TryReserveFootprint(initialStamp, gridX, gridZ, fx, fz, createdKey.Id))
                {
                    throw new InvalidOperationException("OccupancyGrid rejected footprint reservation.");
                }
                footprintReserved = true;

                // Credits are committed only after the entity and footprint exist, so a failure
                // before this point cancels rather than rolls back the reservation.
                if (reservation != null)
                {
                    if (!reservation.TryCommit())
                    {
                        throw new InvalidOperationException("Budget reservation commit failed.");
                    }
                    reservationCommitted = true;
                }

                if (plans != null)
                {
                    for (int i = 0; i < plans.Count; i++)
                    {
                        DisplacementPlan plan = plans[i];
                        // Each unit is rewritten with only its position changed; its pre-move
                        // state is logged after the update succeeds, so rollback restores only
                        // units that actually moved.
                        if (!authority.TryUpdateEntity(plan.Unit.Key, plan.Unit.Owner, plan.Destination, plan.Unit.HeadingRadians, plan.Unit.HitPoints, plan.Unit.ResourceAmount))
                        {
                            throw new InvalidOperationException("Failed to update displaced unit position on authority.");
                        }
                        rollbackLog.Add(Tuple.Create(plan.Unit.Key, plan.Unit));
                    }
                }

                double initialProgress = instant ? 1.0 : 0.0;
                // Tracking is added only after every step that can throw has passed, so a failed
                // transaction does not leave a tracked building behind.
                TrackedBuilding trackedBuilding = new TrackedBuilding(createdKey, def.Id, gridX, gridZ, fx, fz, instant, initialProgress);
                trackedBuildings[createdKey] = trackedBuilding;
                occupantToBuilding[createdKey.Id] = trackedBuilding;

                if (instant && !isStarting)
                {
                    // Team falls back to 0 when the owner is not on the roster.
                    int team = authority.State.TryGetPlayer(owner, out RosterEntry entry) ? entry.Team : 0;
                    completionQueue.Enqueue(new BuildingCompletionRecord(createdKey, def.Id, owner, team, initialStamp));
                }

                if (reservation != null)
                {
                    try { reservation.Dispose(); } catch { /* ignore */ }
                }

                return createdKey;
            }
            catch
            {
                // Undo runs in reverse: moved units are restored newest first, then the footprint
                // is released, the entity removed, and the reservation rolled back if committed or
                // cancelled if not, before the original exception is rethrown.
                for (int i = rollbackLog.Count - 1; i >= 0; i--)
                {
                    Tuple<EntityKey, EntityState> log = rollbackLog[i];
                    EntityState old = log.Item2;
                    authority.TryUpdateEntity(old.Key, old.Owner, old.Position, old.HeadingRadians, old.HitPoints, old.ResourceAmount);
                }

                if (footprintReserved)
                {
                    occupancy.TryReleaseFootprint(initialStamp, gridX, gridZ, def.FootprintX, def.FootprintZ, createdKey.Id);
                }
                if (createdKey.IsValid)
                {
                    authority.RemoveEntity(createdKey);
                }
                if (reservation != null)
                {
                    try
                    {
                        if (reservationCommitted)
                        {
                            reservation.Rollback();
                        }
                        else
                        {
                            reservation.Cancel();
                        }
                    }
                    catch { /* ignore */ }
                    try { reservation.Dispose(); } catch { /* ignore */ }
                }

                throw;
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Advances construction for each unbuilt, live tracked building by dt. Returns false
        /// without change during a mutation, when invalid or not Running, or for a non-finite or
        /// negative dt; a dt of 0 only reconciles.
        /// </summary>
        public bool ConstructionTick(double dt)
        {
            if (isExecutingMutation)
            {
                return false;
            }
            if (!IsValid || authority.State.Phase != MatchPhase.Running)
            {
                return false;
            }
            if (!CoreLimits.Finite(dt) || dt < 0.0)
            {
                return false;
            }

            isExecutingMutation = true;
            try
            {
                // Reconcile first drops buildings whose entity is gone or dead and releases their
                // footprints, so the loop below sees only live buildings.
                Reconcile();
                if (dt == 0.0)
                {
                    return true;
                }

                double speedMultiplier = options.ConstructionSpeedMultiplier;

                foreach (KeyValuePair<EntityKey, TrackedBuilding> kvp in trackedBuildings)
                {
                    TrackedBuilding building = kvp.Value;
                    if (building.IsBuilt)
                    {
                        continue;
                    }

                    if (!authority.State.TryGetEntity(building.Key, out EntityState state) || state.HitPoints <= 0)
                    {
                        continue;
                    }

                    // The definition is resolved through the current owner's faction, so after a
                    // transfer the new owner's faction supplies the build time.
                    BuildingDefinition def = FactionCatalog.Building(FactionCatalog.FactionOf(authority.State, state.Owner), building.DefinitionId);

                    // The instant policy is re-read each tick, so enabling sandbox instant build
                    // finishes that owner's pending buildings on the next tick.
                    if (IsInstantFor(state.Owner) || def.BuildTime <= 0.0)
                    {
                        building.BuildProgress = 1.0;
                        building.IsBuilt = true;
                    }
                    else
                    {
                        // Progress is the fraction of BuildTime elapsed, scaled by the speed
                        // multiplier: BuildTime 20, multiplier 1 and dt 0.5 add 0.025, finishing
                        // in 40 ticks. A non-finite or negative rate counts as no progress.
                        double rate = dt * speedMultiplier / def.BuildTime;
                        if (!CoreLimits.Finite(rate) || rate < 0.0)
                        {
                            rate = 0.0;
                        }
                        building.BuildProgress = Math.Min(1.0, building.BuildProgress + rate);
                        // Values within 1e-9 of completion snap to exactly 1 so floating-point
                        // sums do not leave a building one tick short.
                        if (building.BuildProgress >= 1.0 - 0.000000001)
                        {
                            building.BuildProgress = 1.0;
                            building.IsBuilt = true;
                        }
                    }

                    // The flag is set before the cap check, so when the queue already holds 16384
                    // records this building's notice is not queued and is not tried again.
                    if (building.IsBuilt && !building.CompletionEmitted)
                    {
                        building.CompletionEmitted = true;
                        if (completionQueue.Count < 16384)
                        {
                            int team = authority.State.TryGetPlayer(state.Owner, out RosterEntry entry) ? entry.Team : 0;
                            completionQueue.Enqueue(new BuildingCompletionRecord(building.Key, building.DefinitionId, state.Owner, team, initialStamp));
                        }
                    }
                }
                return true;
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Hands a live tracked building from expectedOwner to a different, participating newOwner
        /// while the stamp is current and the deadline, if any, has not passed. Only the owner
        /// field changes on the authority; tracking needs no update because owner is read from the
        /// entity.
        /// </summary>
        internal bool TryTransferOwnership(MatchStamp expected, EntityKey key, long expectedOwner, long newOwner)
        {
            if (isExecutingMutation ||
                !IsValid ||
                !initialStamp.Equals(expected) ||
                !authority.IsCurrent(expected) ||
                !authority.TryNow(out double now) ||
                (authority.State.Deadline.HasValue && now >= authority.State.Deadline.Value) ||
                !authority.State.TryGetPlayer(newOwner, out RosterEntry destination) ||
                !destination.Participating ||
                !trackedBuildings.ContainsKey(key) ||
                !authority.State.TryGetEntity(key, out EntityState state) ||
                state.HitPoints <= 0 ||
                state.Owner != expectedOwner ||
                expectedOwner == newOwner)
            {
                return false;
            }

            isExecutingMutation = true;
            try
            {
                return authority.TryUpdateEntity(key, newOwner, state.Position, state.HeadingRadians, state.HitPoints, state.ResourceAmount);
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Releases the footprint, stops tracking and removes the entity, then drops queued
        /// completions that no longer refer to live tracked buildings. Returns false for untracked
        /// keys, when invalid, or during a mutation.
        /// </summary>
        public bool DestroyBuilding(EntityKey key)
        {
            if (isExecutingMutation)
            {
                return false;
            }
            if (!IsValid || !trackedBuildings.TryGetValue(key, out TrackedBuilding? tracked))
            {
                return false;
            }

            isExecutingMutation = true;
            try
            {
                occupancy.TryReleaseFootprint(initialStamp, tracked.GridX, tracked.GridZ, tracked.FootprintX, tracked.FootprintZ, key.Id);
                trackedBuildings.Remove(key);
                occupantToBuilding.Remove(key.Id);
                authority.RemoveEntity(key);
                PurgeInvalidCompletions();
                return true;
            }
            finally
            {
                isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Drops every tracked building whose entity is missing or has no hit points, releasing its
        /// footprint, and returns how many were dropped. Keys are gathered first because the
        /// dictionary cannot be changed while it is enumerated.
        /// </summary>
        public int Reconcile()
        {
            if (!IsValid)
            {
                return 0;
            }

            List<EntityKey> invalid = new List<EntityKey>();
            foreach (KeyValuePair<EntityKey, TrackedBuilding> kvp in trackedBuildings)
            {
                TrackedBuilding building = kvp.Value;
                if (!authority.State.TryGetEntity(building.Key, out EntityState state) || state.HitPoints <= 0)
                {
                    invalid.Add(building.Key);
                }
            }

            for (int i = 0; i < invalid.Count; i++)
            {
                EntityKey key = invalid[i];
                if (trackedBuildings.TryGetValue(key, out TrackedBuilding? tracked))
                {
                    occupancy.TryReleaseFootprint(initialStamp, tracked.GridX, tracked.GridZ, tracked.FootprintX, tracked.FootprintZ, key.Id);
                    trackedBuildings.Remove(key);
                    occupantToBuilding.Remove(key.Id);
                }
            }

            PurgeInvalidCompletions();
            return invalid.Count;
        }

        /// <summary>
        /// Cycles the queue exactly once, re-enqueueing only records for tracked, live buildings,
        /// so their relative order is kept. Kept records are rebuilt with the current owner and
        /// team.
        /// </summary>
        private void PurgeInvalidCompletions()
        {
            if (completionQueue.Count == 0)
            {
                return;
            }
            int count = completionQueue.Count;
            for (int i = 0; i < count; i++)
            {
                BuildingCompletionRecord record = completionQueue.Dequeue();
                if (trackedBuildings.ContainsKey(record.Key) && authority.State.TryGetEntity(record.Key, out EntityState state) && state.HitPoints > 0)
                {
                    int team = authority.State.TryGetPlayer(state.Owner, out RosterEntry entry) ? entry.Team : 0;
                    completionQueue.Enqueue(new BuildingCompletionRecord(record.Key, record.DefinitionId, state.Owner, team, initialStamp));
                }
            }
        }

        /// <summary>
        /// Returns one snapshot per tracked building, sorted by key Id for a stable order, after a
        /// reconcile unless called during a mutation; an invalid instance yields an empty list.
        /// </summary>
        public ReadOnlyCollection<BuildingSnapshot> SnapshotBuildings()
        {
            if (!IsValid)
            {
                return new ReadOnlyCollection<BuildingSnapshot>(new List<BuildingSnapshot>());
            }
            if (!isExecutingMutation)
            {
                Reconcile();
            }
            List<BuildingSnapshot> snapshot = new List<BuildingSnapshot>(trackedBuildings.Count);
            foreach (KeyValuePair<EntityKey, TrackedBuilding> kvp in trackedBuildings)
            {
                TrackedBuilding building = kvp.Value;
                // Owner and team default to 0 when the entity or roster entry is missing; the
                // entity can only be missing here when the reconcile above was skipped during a
                // mutation.
                long owner = 0L;
                int team = 0;
                if (authority.State.TryGetEntity(building.Key, out EntityState state))
                {
                    owner = state.Owner;
                }
                if (authority.State.TryGetPlayer(owner, out RosterEntry entry))
                {
                    team = entry.Team;
                }
                snapshot.Add(new BuildingSnapshot(
                    building.Key,
                    building.DefinitionId,
                    owner,
                    team,
                    building.GridX,
                    building.GridZ,
                    building.FootprintX,
                    building.FootprintZ,
                    building.IsBuilt,
                    building.BuildProgress,
                    initialStamp));
            }
            snapshot.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));
            return snapshot.AsReadOnly();
        }

        public bool TryGetBuildingSnapshot(EntityKey key, out BuildingSnapshot? snapshot)
        {
            snapshot = null;
            if (!IsValid || !trackedBuildings.TryGetValue(key, out TrackedBuilding? building))
            {
                return false;
            }
            // A dead or missing entity makes the lookup fail and, outside a mutation, triggers a
            // reconcile so the stale record is dropped.
            if (!authority.State.TryGetEntity(key, out EntityState state) || state.HitPoints <= 0)
            {
                if (!isExecutingMutation)
                {
                    Reconcile();
                }
                return false;
            }
            long owner = state.Owner;
            int team = authority.State.TryGetPlayer(owner, out RosterEntry entry) ? entry.Team : 0;
            snapshot = new BuildingSnapshot(building.Key, building.DefinitionId, owner, team, building.GridX, building.GridZ, building.FootprintX, building.FootprintZ, building.IsBuilt, building.BuildProgress, initialStamp);
            return true;
        }

        /// <summary>
        /// Moves up to budget records, from 1 to 64, from the queue into output and returns how
        /// many were appended. Stale records still use up a slot, so fewer than budget may be
        /// appended while records remain; owner and team are refreshed from current state.
        /// </summary>
        public int DrainCompletions(List<BuildingCompletionRecord> output, int budget = 64)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            if (budget < 1 || budget > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(budget));
            }

            int processed = 0;
            int originalOutputCount = output.Count;

            while (processed < budget && completionQueue.Count > 0)
            {
                processed++;
                BuildingCompletionRecord rec = completionQueue.Dequeue();
                if (!trackedBuildings.ContainsKey(rec.Key) || !authority.State.TryGetEntity(rec.Key, out EntityState state) || state.HitPoints <= 0)
                {
                    continue;
                }

                int team = authority.State.TryGetPlayer(state.Owner, out RosterEntry entry) ? entry.Team : 0;
                output.Add(new BuildingCompletionRecord(rec.Key, rec.DefinitionId, state.Owner, team, initialStamp));
            }

            return output.Count - originalOutputCount;
        }
    }
}
