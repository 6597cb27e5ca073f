/*
 * Runs a per-tick state machine that moves harvester units between resource cells and a docking
 * point beside their owner's refinery. At a cell they drain ore into cargo, and at the refinery
 * the cargo becomes credits. Tick registers living harvester units it does not yet track, runs
 * Step on each tracked record and then drops records whose entity is gone or dead. Per-unit
 * progress lives in private TrackedHarvester records keyed by entity. The authority, occupancy
 * grid, building rules and economy rules must share one match stamp, which is checked at
 * construction and rechecked by IsValid. Manual orders, turbo escape and salvage holds feed the
 * same state machine from outside Tick.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Deterministic state machine for resource harvesters.
    /// States: Idle, ManualMove, Waiting, MovingToField, Harvesting, ReturningToRefinery, Depositing.
    /// Harvesters gather from the nearest resource cell up to their capacity, return to the owner's nearest
    /// built refinery and convert cargo into credits.
    /// </summary>
    public sealed class HarvesterRules
    {
        /// <summary>
        /// Stamp captured at construction. IsValid compares the authority and every rule set
        /// against it, so this instance stops working once any of them carries a different stamp.
        /// </summary>
        private readonly MatchStamp initialStamp;
        private readonly MatchAuthority authority;
        private readonly OccupancyGrid occupancy;
        private readonly BuildingRules buildingRules;
        private readonly EconomyRules economyRules;
        private readonly IHarvesterMotion motion;
        /// <summary>
        /// May be null. When it returns true for a key, Tick keeps that harvester tracked but skips
        /// its Step, so the unit's state, cargo and recorded owner stay frozen for that tick.
        /// </summary>
        private readonly Func<EntityKey, bool> isPassivePredicate;
        /// <summary>
        /// Per-harvester records keyed by entity. Both registration paths cap the table at 16384
        /// entries, and Invalidate clears it. Output order never depends on the dictionary's
        /// enumeration order, because SnapshotHarvesters sorts by id.
        /// </summary>
        private readonly Dictionary<EntityKey, TrackedHarvester> trackedHarvesters = new Dictionary<EntityKey, TrackedHarvester>();
        /// <summary>
        /// Invalidate latches this to false and nothing sets it back, so once invalidated the
        /// instance refuses every query and tick.
        /// </summary>
        private bool isValid = true;
        /// <summary>
        /// True only inside Tick's try block. It blocks re-entrant Tick calls and turns Invalidate
        /// into a no-op while steps run.
        /// </summary>
        private bool isExecutingStep;

        /// <summary>
        /// Harvest value per cell [1, 10]; 1.0 = base Tiberium. Defaults to a neutral 1.0; a non-finite,
        /// out-of-range or throwing provider is clamped back to 1.0.
        /// </summary>
        public Func<int, int, double> CellValueMultiplier { get; set; }
        /// <summary>
        /// Returns the cargo multiplier for a cell. A provider returning 2.5 yields 2.5, while 12,
        /// 0.5 or NaN yield 1.0, and so does a provider that throws. The result therefore always
        /// lies in [1, 10], which keeps the division in the Harvesting case away from zero and
        /// negative values.
        /// </summary>
        private double CellValue(int cellX, int cellZ)
        {
            // The delegate is read once, so the null check and the call use the same delegate even
            // if the property is reassigned.
            var provider = CellValueMultiplier;
            if (provider == null) return 1.0;
            double value;
            try { value = provider(cellX, cellZ); }
            catch { return 1.0; }
            return CoreLimits.Finite(value) && value >= 1.0 && value <= 10.0 ? value : 1.0;
        }

        public MatchStamp Stamp => initialStamp;
        public MatchAuthority Authority => authority;
        public OccupancyGrid Occupancy => occupancy;
        public BuildingRules Buildings => buildingRules;
        public EconomyRules Economy => economyRules;
        public IHarvesterMotion Motion => motion;
        /// <summary>
        /// Counts every tracked record, including those whose entity died since the last Tick,
        /// because removal happens only during Tick.
        /// </summary>
        public int HarvesterCount => trackedHarvesters.Count;

        /// <summary>
        /// Optional per-deposit settlement seam. Invoked after the deposit is applied with
        /// (owner player id, deposited units).
        /// </summary>
        public Action<long, double> DepositHook { get; set; }

        /// <summary>
        /// Optional provider for the building snapshot order used when searching refineries and construction
        /// yards. When null the raw BuildingRules.SnapshotBuildings() is used.
        /// </summary>
        public Func<ReadOnlyCollection<BuildingSnapshot>> BuildingSnapshotProvider { get; set; }

        /// <summary>
        /// The order of this list decides ties. The refinery and construction-yard searches keep
        /// the first of several equally distant candidates.
        /// </summary>
        private ReadOnlyCollection<BuildingSnapshot> GetBuildingSnapshots()
        {
            var provider = this.BuildingSnapshotProvider;
            if (provider == null) return buildingRules.SnapshotBuildings();
            return provider();
        }

        /// <summary>
        /// Combines this instance's latch, each collaborator's own validity, a comparison of all
        /// four collaborators' stamps with the constructor's stamp, and a check that the match has
        /// not ended. Any false term makes the public queries return null or false and makes Tick
        /// do nothing.
        /// </summary>
        public bool IsValid => isValid && occupancy.IsValid && buildingRules.IsValid
            && economyRules.IsValid && authority.State.Stamp.Equals(initialStamp)
            && occupancy.Stamp.Equals(initialStamp) && buildingRules.Stamp.Equals(initialStamp)
            && economyRules.Stamp.Equals(initialStamp) && authority.State.Phase != MatchPhase.Ended;

        public HarvesterRules(MatchAuthority authority, OccupancyGrid occupancy, BuildingRules buildingRules, EconomyRules economyRules, IHarvesterMotion motion, Func<EntityKey, bool> isPassivePredicate = null)
        {
            // Every collaborator is required; only the passive predicate may be null.
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.occupancy = occupancy ?? throw new ArgumentNullException("occupancy");
            this.buildingRules = buildingRules ?? throw new ArgumentNullException("buildingRules");
            this.economyRules = economyRules ?? throw new ArgumentNullException("economyRules");
            this.motion = motion ?? throw new ArgumentNullException("motion");
            this.isPassivePredicate = isPassivePredicate;

            // All three rule sets must carry the authority's current stamp. A mismatch throws
            // ArgumentException naming the offending parameter, before the stamp is captured or
            // the event is subscribed.
            if (!authority.State.Stamp.Equals(occupancy.Stamp)) throw new ArgumentException("OccupancyGrid stamp must match MatchAuthority stamp.", "occupancy");
            if (!authority.State.Stamp.Equals(buildingRules.Stamp)) throw new ArgumentException("BuildingRules stamp must match MatchAuthority stamp.", "buildingRules");
            if (!authority.State.Stamp.Equals(economyRules.Stamp)) throw new ArgumentException("EconomyRules stamp must match MatchAuthority stamp.", "economyRules");

            this.initialStamp = authority.State.Stamp;
            // When the authority raises IdentityInvalidated, this instance clears its records and
            // latches itself invalid, unless a Tick is in progress at that moment.
            authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        public void Invalidate()
        {
            // During a step the call is dropped, not deferred. This keeps the dictionary that Tick
            // is enumerating from being cleared mid-loop, which would make the enumeration throw.
            if (this.isExecutingStep) return;
            this.isValid = false;
            trackedHarvesters.Clear();
        }

        /// <summary>
        /// Horizontal distance that ignores Y. For example, (0,5,0) to (3,9,4) gives 5.
        /// </summary>
        public static double FlatDistance(WorldPosition a, WorldPosition b)
        {
            var dx = a.X - b.X;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// World center of a cell. It comes from the occupancy grid when the grid can convert the
        /// cell; otherwise it is computed on a flat plane at height 0. Example of the fallback with
        /// grid size 8: cell (3,4) maps to (28, 0, 36).
        /// </summary>
        public WorldPosition FieldWorld(int cellX, int cellZ)
        {
            WorldPosition pos;
            if (occupancy.CellToWorld(cellX, cellZ, out pos)) return pos;
            return new WorldPosition((cellX + 0.5) * occupancy.GridSize, 0, (cellZ + 0.5) * occupancy.GridSize);
        }

        /// <summary>
        /// Center of the footprint in world units at height 0. For example, GridX 10, FootprintX 3
        /// and grid size 8 give X = (10 + 1.5) * 8 = 92.
        /// </summary>
        public WorldPosition BuildingCenter(BuildingSnapshot b)
        {
            var cx = (b.GridX + b.FootprintX / 2.0) * occupancy.GridSize;
            var cz = (b.GridZ + b.FootprintZ / 2.0) * occupancy.GridSize;
            return new WorldPosition(cx, 0, cz);
        }

        /// <summary>
        /// Docking point for a building: outside the footprint face nearest the approaching unit, clamped to
        /// that face's span. Never the footprint center.
        /// </summary>
        public WorldPosition GetDockingPoint(BuildingSnapshot b, WorldPosition fromPos)
        {
            // Uses the occupancy grid's cell size, so the docking geometry lines up with
            // BuildingCenter.
            return GetDockingPoint(b.GridX, b.GridZ, b.FootprintX, b.FootprintZ, occupancy.GridSize, fromPos);
        }

        /// <summary>
        /// The same edge-adjacent docking-point geometry for any building footprint.
        /// </summary>
        public static WorldPosition GetDockingPoint(int gridX, int gridZ, int footprintX, int footprintZ, double gridSize, WorldPosition fromPos)
        {
            // Half extents and center in world units, computed the same way as BuildingCenter.
            var halfWidth = footprintX * gridSize / 2.0;
            var halfDepth = footprintZ * gridSize / 2.0;
            var buildingCenterX = gridX * gridSize + halfWidth;
            var buildingCenterZ = gridZ * gridSize + halfDepth;

            var dx = fromPos.X - buildingCenterX;
            var dz = fromPos.Z - buildingCenterZ;

            // Picks the face on the axis with the larger offset. An exact diagonal, where |dx|
            // equals |dz|, goes to a Z face, and a unit exactly at the center takes the positive
            // side.
            if (Math.Abs(dx) > Math.Abs(dz))
            {
                var sideX = dx >= 0 ? 1.0 : -1.0;
                // Worked example: grid (10,10), footprint 3x2 and grid size 8 give half sizes 12
                // and 8 and center (92, 88). From (130, 90), dx 38 beats dz 2, so the +X face is
                // used. Z is clamped to [82, 94] and stays 90, and X becomes 92 + 12 + 6 = 110,
                // giving (110, 0, 90).
                var spanMinZ = buildingCenterZ - halfDepth + 2.0;
                var spanMaxZ = buildingCenterZ + halfDepth - 2.0;
                var dockZ = fromPos.Z < spanMinZ ? spanMinZ : (fromPos.Z > spanMaxZ ? spanMaxZ : fromPos.Z);
                // The point sits 6 units beyond the face. The 2-unit inset on each end of the span
                // keeps it away from the corners.
                return new WorldPosition(buildingCenterX + sideX * (halfWidth + 6.0), 0, dockZ);
            }

            // Mirrors the X-face branch: X is clamped to the face span inset by 2 units, and Z is
            // pushed 6 units past the face.
            var sideZ = dz >= 0 ? 1.0 : -1.0;
            var spanMinX = buildingCenterX - halfWidth + 2.0;
            var spanMaxX = buildingCenterX + halfWidth - 2.0;
            var dockX = fromPos.X < spanMinX ? spanMinX : (fromPos.X > spanMaxX ? spanMaxX : fromPos.X);
            return new WorldPosition(dockX, 0, buildingCenterZ + sideZ * (halfDepth + 6.0));
        }

        /// <summary>
        /// Scans the economy's resource snapshot linearly for the usable cell closest to position.
        /// maxDist, when given, is an inclusive cap, and excludeCell skips one cell; the stuck
        /// handler uses it to avoid the current target. Ties keep the earlier cell in snapshot
        /// order because the comparison is strict. Returns null when the instance is invalid or no
        /// cell qualifies.
        /// </summary>
        public ResourceCellSnapshot? FindNearestTiberium(WorldPosition position, double? maxDist = null, CellCoordinate? excludeCell = null)
        {
            if (!IsValid) return null;

            var resourceCells = economyRules.SnapshotResources();
            ResourceCellSnapshot? best = null;
            var bestDist = double.PositiveInfinity;

            for (var i = 0; i < resourceCells.Count; i++)
            {
                var cell = resourceCells[i];
                if (excludeCell.HasValue && cell.CellX == excludeCell.Value.X && cell.CellZ == excludeCell.Value.Z) continue;
                // Empty and negative cells are never targets.
                if (cell.Amount <= 0) continue;

                // A resource cell under an occupant is stale: drop it so no caller can claim it.
                long cellOccupant;
                // Because of this removal, a call that reads like a query can shrink the economy's
                // resource set.
                if (occupancy.TryGetOccupant(cell.CellX, cell.CellZ, out cellOccupant) && cellOccupant != 0)
                {
                    economyRules.TryRemoveResourceCell(cell.CellX, cell.CellZ);
                    continue;
                }
                // Statically unwalkable cells are skipped but, unlike occupied cells, left in the
                // economy.
                if (!occupancy.IsStaticWalkable(cell.CellX, cell.CellZ)) continue;

                var cellPos = FieldWorld(cell.CellX, cell.CellZ);
                var dist = FlatDistance(position, cellPos);
                // The distance to the cell's world center decides. With maxDist 32, a cell exactly
                // 32.0 away qualifies and one 32.1 away does not.
                if (dist < bestDist && (!maxDist.HasValue || dist <= maxDist.Value))
                {
                    best = cell;
                    bestDist = dist;
                }
            }

            return best;
        }

        /// <summary>
        /// Picks the owner's closest built refinery by the distance to its center. The docking
        /// point computed from position serves only the reachability test, so a refinery the motion
        /// adapter reports unreachable is skipped even when it is closest. Ties keep the earlier
        /// building in snapshot order.
        /// </summary>
        public BuildingSnapshot FindNearestRefinery(long ownerId, WorldPosition position)
        {
            if (!IsValid) return null;

            var buildings = GetBuildingSnapshots();
            BuildingSnapshot best = null;
            var bestDist = double.PositiveInfinity;

            for (var i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                // The definition id must equal the string exactly.
                if (b.Owner != ownerId || b.DefinitionId != "Refinery" || !b.IsBuilt) continue;

                var center = BuildingCenter(b);
                var dist = FlatDistance(position, center);
                var docking = GetDockingPoint(b, position);
                var reachable = motion.IsReachable(position, docking);
                // Only an explicit false excludes the building.
                if (reachable == false) continue;

                if (dist < bestDist)
                {
                    best = b;
                    bestDist = dist;
                }
            }

            return best;
        }

        /// <summary>
        /// Explicit registration. It returns false for an invalid instance, a duplicate key, a full
        /// table of 16384, a missing, non-unit or dead entity, or a unit whose faction definition
        /// is not a harvester. A registered unit starts Idle, with the entity's current resource
        /// amount as cargo.
        /// </summary>
        public bool TryRegisterHarvester(EntityKey unitKey)
        {
            if (!IsValid) return false;
            if (trackedHarvesters.ContainsKey(unitKey)) return false;
            if (trackedHarvesters.Count >= 16384) return false;

            EntityState entity;
            if (!authority.State.TryGetEntity(unitKey, out entity) || entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0)
                return false;

            UnitDefinition def;
            // Resolves the definition through the owner's faction catalog. Tick's automatic
            // registration and TryTurboEscape look the id up in UnitDefinitions instead.
            if (!FactionCatalog.TryUnitFor(authority.State, entity.Owner, entity.DefinitionId, out def) || !def.IsHarvester)
                return false;

            RegisterInternal(entity.Key, entity.Owner, entity.ResourceAmount, def);
            return true;
        }

        /// <summary>
        /// Shared by explicit and automatic registration. It overwrites any existing record for the
        /// key, so both callers check for duplicates first.
        /// </summary>
        private void RegisterInternal(EntityKey key, long owner, double initialCargo, UnitDefinition def)
        {
            // Capacity and rate come from the unit definition, falling back to the economy's resource config.
            var capacity = def != null && def.HarvestCapacity.HasValue ? def.HarvestCapacity.Value : this.economyRules.Options.ResourceConfig.HarvestCapacity;
            // A non-positive capacity falls back to the defaults, which are not rechecked. For
            // example, a definition without HarvestCapacity combined with a config capacity of 0
            // ends up with ResourceDefinitions.Default.HarvestCapacity. The harvest rate below
            // follows the same chain.
            if (capacity <= 0) capacity = QuariRen.Definitions.ResourceDefinitions.Default.HarvestCapacity;
            var harvestRate = def != null && def.HarvestRate.HasValue ? def.HarvestRate.Value : this.economyRules.Options.ResourceConfig.HarvestRate;
            if (harvestRate <= 0) harvestRate = QuariRen.Definitions.ResourceDefinitions.Default.HarvestRate;

            // Initial cargo is taken as-is, so a unit registered at full capacity heads for a
            // refinery on its first Idle step.
            var tracked = new TrackedHarvester(key, owner, HarvesterState.Idle, initialCargo, capacity, harvestRate);
            trackedHarvesters[key] = tracked;
        }

        /// <summary>
        /// Sends a harvester with the TurboEscape ability home: to the docking point of its nearest
        /// reachable refinery, or failing that toward the center of its nearest built construction
        /// yard as a manual move. Requires a stamp that matches and is current, a readable clock
        /// within the deadline, a living unit whose owner is participating, and a harvester
        /// definition carrying the ability.
        /// </summary>
        public bool TryTurboEscape(MatchStamp expected, EntityKey unitKey)
        {
            double now;
            if (!IsValid || !expected.Equals(initialStamp) || !authority.IsCurrent(expected) || !authority.TryNow(out now) || !authority.CheckDeadline(now))
                return false;

            EntityState entity;
            if (!authority.State.TryGetEntity(unitKey, out entity) || entity.HitPoints <= 0)
                return false;

            UnitDefinition def;
            if (entity.Key.Kind != EntityKind.Unit
                || !QuariRen.Definitions.UnitDefinitions.TryGet(entity.DefinitionId, out def)
                || !def.IsHarvester
                || def.Ability == null || def.Ability.Name != QuariRen.Definitions.UnitAbilityKind.TurboEscape
                || !(authority.State.TryGetPlayer(entity.Owner, out var turboPlayer) && turboPlayer.Participating))
            {
                return false;
            }

            // An untracked unit is registered on the spot. If that registration fails, for example
            // because the table is full, the escape fails too.
            TrackedHarvester tracked;
            if (!trackedHarvesters.TryGetValue(unitKey, out tracked))
            {
                if (!TryRegisterHarvester(unitKey)) return false;
                tracked = trackedHarvesters[unitKey];
            }

            EntityState current;
            // The entity is read again after registration, and its current position drives the
            // searches below.
            if (!authority.State.TryGetEntity(unitKey, out current) || current.HitPoints <= 0)
                return false;

            // Clears field targeting, the manual hold and the stuck timer, so the next Step
            // follows the escape route instead of continuing toward the old field.
            tracked.Owner = entity.Owner;
            tracked.TargetFieldCell = null;
            tracked.ManualHold = false;
            tracked.StuckHarvestTime = 0;

            var unitPos = current.Position;
            var refinery = FindNearestRefinery(tracked.Owner, unitPos);
            if (refinery != null)
            {
                var dock = GetDockingPoint(refinery, unitPos);
                // In ReturningToRefinery, each later Step recomputes the nearest refinery and
                // dock, and switches to Depositing once the unit is within 7 units of the dock.
                tracked.State = HarvesterState.ReturningToRefinery;
                tracked.TargetRefineryKey = refinery.Key;
                tracked.ManualMoveTarget = null;
                motion.RequestMove(unitKey, dock);
                return true;
            }

            var buildings = GetBuildingSnapshots();
            BuildingSnapshot constructionYard = null;
            var bestCyDist = double.PositiveInfinity;

            for (var i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                if (b.Owner != tracked.Owner || b.DefinitionId != "ConstructionYard" || !b.IsBuilt) continue;
                var center = BuildingCenter(b);
                var dist = FlatDistance(unitPos, center);
                if (dist < bestCyDist)
                {
                    constructionYard = b;
                    bestCyDist = dist;
                }
            }

            // Step treats this manual move as finished when the unit is within 2 units of the yard
            // center or the motion adapter drops its move target.
            if (constructionYard != null)
            {
                var cyCenter = BuildingCenter(constructionYard);
                tracked.State = HarvesterState.ManualMove;
                tracked.ManualMoveTarget = cyCenter;
                tracked.TargetRefineryKey = null;
                motion.RequestMove(unitKey, cyCenter);
                return true;
            }

            // With neither building available the call still reports success, leaving the unit's
            // state and movement as they were apart from the cleared targets above.
            return true;
        }

        /// <summary>
        /// Records a move order. It requires a running match and a finite target, registers the
        /// unit if needed, and puts it in ManualMove with every hold and target cleared. It does
        /// not call the motion adapter; Step only watches for arrival or for the adapter's move
        /// target to disappear.
        /// </summary>
        public bool NotifyManualMove(EntityKey unitKey, WorldPosition target)
        {
            if (!IsValid || authority.State.Phase != MatchPhase.Running) return false;
            if (!target.IsFinite) return false;
            if (!this.trackedHarvesters.ContainsKey(unitKey) && !TryRegisterHarvester(unitKey)) return false;

            var tracked = this.trackedHarvesters[unitKey];
            tracked.State = HarvesterState.ManualMove;
            tracked.ManualMoveTarget = target;
            tracked.ManualHold = false;
            tracked.SalvageHold = false;
            tracked.TargetFieldCell = null;
            tracked.TargetRefineryKey = null;
            return true;
        }

        /// <summary>
        /// Advances every tracked harvester by dt seconds. Returns false without changes when
        /// re-entered, invalid, not running, or given a non-finite or negative dt. A dt of 0 still
        /// runs every step, so state transitions happen without harvesting or depositing anything.
        /// </summary>
        public bool Tick(double dt)
        {
            // Provider callbacks (value multiplier, motion adapter, deposit hook) must not edit this matcher's
            // graph; an Invalidate during the step is ignored.
            if (this.isExecutingStep) return false;
            if (!IsValid || authority.State.Phase != MatchPhase.Running) return false;
            if (!CoreLimits.Finite(dt) || dt < 0) return false;
            if (!authority.State.Stamp.Equals(initialStamp))
            {
                Invalidate();
                return false;
            }

            this.isExecutingStep = true;
            try
            {
            // Auto-registration pass: every living harvester unit not yet tracked joins in Idle,
            // up to the 16384 cap, so units created since the last tick are stepped in this same
            // tick.
            var entities = authority.State.SnapshotEntities();
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                UnitDefinition def;
                if (entity.Key.Kind == EntityKind.Unit && entity.HitPoints > 0 && !trackedHarvesters.ContainsKey(entity.Key)
                    && QuariRen.Definitions.UnitDefinitions.TryGet(entity.DefinitionId, out def) && def.IsHarvester
                    && trackedHarvesters.Count < 16384)
                {
                    RegisterInternal(entity.Key, entity.Owner, entity.ResourceAmount, def);
                }
            }

            List<EntityKey> toRemove = null;
            // Records are reference objects, so Step mutates them in place while the dictionary is
            // enumerated. No entries are added or removed inside this loop.
            foreach (var kvp in trackedHarvesters)
            {
                var key = kvp.Key;
                var tracked = kvp.Value;

                EntityState entity;
                if (!authority.State.TryGetEntity(key, out entity) || entity.HitPoints <= 0)
                {
                    // Removals wait until after the loop, because removing from a Dictionary
                    // during foreach throws.
                    if (toRemove == null) toRemove = new List<EntityKey>();
                    toRemove.Add(key);
                    continue;
                }

                if (isPassivePredicate != null && isPassivePredicate(key))
                {
                    continue;
                }

                // The owner is refreshed from the entity every tick, so a change of ownership
                // redirects refinery searches and credits to the new owner.
                tracked.Owner = entity.Owner;
                Step(tracked, entity, dt);
            }

            if (toRemove != null)
            {
                for (var i = 0; i < toRemove.Count; i++)
                    trackedHarvesters.Remove(toRemove[i]);
            }

            return true;
            }
            finally { this.isExecutingStep = false; }
        }

        /// <summary>
        /// Salvage seam. When wired, a manually-moved harvester arriving where salvageable material is within
        /// pickup range holds there instead of falling through to a tiberium search. The predicate returns
        /// true when salvageable material is within pickup range of the point.
        /// </summary>
        public Func<WorldPosition, bool> HoldForSalvage { get; set; }

        private bool SalvageHere(WorldPosition p)
        {
            var check = this.HoldForSalvage;
            if (check == null) return false;
            try { return check(p); }
            catch { return false; } // a provider fault must not strand a harvester mid-state-machine
        }

        /// <summary>
        /// Releases a salvage hold so the harvester resumes its tiberium loop next tick. No-op for a normal
        /// manual hold.
        /// </summary>
        public void ReleaseManualHold(EntityKey key)
        {
            // Untracked keys are ignored. Apart from clearing the flags, the state is left alone,
            // and on the next Step the Idle case proceeds to its cargo check and tiberium search.
            TrackedHarvester tracked;
            if (this.trackedHarvesters.TryGetValue(key, out tracked) && tracked.SalvageHold)
            {
                tracked.SalvageHold = false;
                tracked.ManualHold = false;
            }
        }

        /// <summary>
        /// Advances one harvester by one tick according to its current state. Each case only sets
        /// the next state, so a transition acts on the following Tick. Movement is requested
        /// through the motion adapter, and progress is read back from the entity's position. The
        /// distances used are 2 units for manual arrival, 6.5 to start harvesting, 7 to the dock to
        /// start depositing, 32 for the post-manual tiberium search and 40 for the nearby-refinery
        /// check.
        /// </summary>
        private void Step(TrackedHarvester unit, EntityState entity, double dt)
        {
            var unitPos = entity.Position;
            var cap = unit.Capacity;
            var harvestRateConst = unit.HarvestRate;
            // The deposit rate is read from the economy config on every step. Capacity and harvest
            // rate were fixed at registration.
            var depositRateConst = this.economyRules.Options.ResourceConfig.DepositRate;

            switch (unit.State)
            {
                case HarvesterState.ManualMove:
                {
                    var target = unit.ManualMoveTarget;
                    // A move counts as finished when the adapter has no move target or the unit is
                    // within 2 units of the recorded target.
                    var hasTarget = motion.HasMoveTarget(unit.Key);
                    // Treat the order as complete once the unit is within arrival range of its target.
                    if (target.HasValue && Navigation.HasArrived(unitPos, target.Value, 2.0))
                    {
                        hasTarget = false;
                    }
                    // Salvage takes precedence over the tiberium search. The unit stops and enters
                    // Idle, held by both flags until the Idle case finds no salvage left.
                    if (!hasTarget && SalvageHere(unitPos))
                    {
                        unit.ManualMoveTarget = null;
                        unit.State = HarvesterState.Idle;
                        unit.ManualHold = true;
                        unit.SalvageHold = true;
                        motion.Stop(unit.Key);
                        break;
                    }
                    if (!hasTarget)
                    {
                        unit.ManualMoveTarget = null;
                        // After a manual stop only tiberium within 32 units is considered. An
                        // order ending near a field resumes harvesting, while one ending elsewhere
                        // does not pull the unit back across the map.
                        var nearestAmount = this.FindNearestTiberium(unitPos, 32.0);
                        if (nearestAmount.HasValue)
                        {
                            unit.TargetFieldCell = new CellCoordinate(nearestAmount.Value.CellX, nearestAmount.Value.CellZ);
                            unit.ManualHold = false;
                            unit.StuckHarvestTime = 0;
                            var fieldPos = FieldWorld(nearestAmount.Value.CellX, nearestAmount.Value.CellZ);
                            // Within 6.5 units the unit starts harvesting in place, matching the
                            // arrival distance used by MovingToField.
                            if (FlatDistance(unitPos, fieldPos) <= 6.5)
                            {
                                unit.State = HarvesterState.Harvesting;
                                motion.Stop(unit.Key);
                            }
                            else
                            {
                                unit.State = HarvesterState.MovingToField;
                                motion.RequestMove(unit.Key, fieldPos);
                            }
                        }
                        else
                        {
                            if (unit.Cargo > 0)
                            {
                                var refinery = this.FindNearestRefinery(unit.Owner, unitPos);
                                // A loaded unit with no nearby field resumes delivery only when an
                                // owned refinery's center is within 40 units. Otherwise it holds
                                // where it was sent and keeps its cargo. The ReturningToRefinery
                                // case issues the actual move on the next tick.
                                if (refinery != null && FlatDistance(unitPos, BuildingCenter(refinery)) <= 40.0)
                                {
                                    unit.State = HarvesterState.ReturningToRefinery;
                                    unit.ManualHold = false;
                                }
                                else
                                {
                                    unit.State = HarvesterState.Idle;
                                    unit.ManualHold = true;
                                    motion.Stop(unit.Key);
                                }
                            }
                            else
                            {
                                // An empty unit with nothing to harvest nearby holds in Idle.
                                // ManualHold keeps the Idle case from launching a map-wide search.
                                unit.State = HarvesterState.Idle;
                                unit.ManualHold = true;
                                motion.Stop(unit.Key);
                            }
                        }
                    }
                    break;
                }
                case HarvesterState.Idle:
                {
                    if (unit.SalvageHold)
                    {
                        // Held at salvage by a manual order: stay while anything salvageable is within pickup
                        // range, then release to the normal loop.
                        if (SalvageHere(unitPos)) break;
                        unit.SalvageHold = false;
                        unit.ManualHold = false;
                    }
                    // Full means within 0.01 of capacity, so capacity 100 with cargo 99.995 counts
                    // as full. This check runs before the ManualHold check, so even a held unit
                    // goes to deliver when full. With no reachable refinery it waits 6 seconds
                    // before deciding again.
                    if (unit.Cargo >= cap - 0.01)
                    {
                        var refinery = this.FindNearestRefinery(unit.Owner, unitPos);
                        if (refinery != null)
                        {
                            unit.State = HarvesterState.ReturningToRefinery;
                        }
                        else
                        {
                            unit.State = HarvesterState.Waiting;
                            unit.HarvestWait = 6.0;
                        }
                    }
                    else if (unit.ManualHold)
                    {
                        // No auto-resume to tiberium until a new order.
                        break;
                    }
                    else
                    {
                        // An unheld unit that is not full searches without a distance limit. With
                        // no usable cell it stays Idle and retries every tick.
                        var nearestAmount = this.FindNearestTiberium(unitPos);
                        if (nearestAmount.HasValue)
                        {
                            unit.TargetFieldCell = new CellCoordinate(nearestAmount.Value.CellX, nearestAmount.Value.CellZ);
                            unit.State = HarvesterState.MovingToField;
                            unit.StuckHarvestTime = 0;
                            motion.RequestMove(unit.Key, FieldWorld(nearestAmount.Value.CellX, nearestAmount.Value.CellZ));
                        }
                    }
                    break;
                }
                case HarvesterState.Waiting:
                {
                    // Counts down simulated time and returns to Idle once the remainder reaches
                    // zero, where the unit decides afresh. For example, a 6-second wait at dt 0.5
                    // lasts 12 ticks.
                    unit.HarvestWait -= dt;
                    if (unit.HarvestWait <= 0)
                    {
                        unit.State = HarvesterState.Idle;
                    }
                    break;
                }
                case HarvesterState.MovingToField:
                {
                    // The target is revalidated every tick. A missing, emptied, occupied or
                    // statically blocked cell makes it stale, and an occupied cell is also removed
                    // from the economy, as in FindNearestTiberium.
                    var targetIsStale = false;
                    ResourceCellSnapshot amount = default;
                    if (!unit.TargetFieldCell.HasValue)
                    {
                        targetIsStale = true;
                    }
                    else
                    {
                        var tc = unit.TargetFieldCell.Value;
                        if (!this.economyRules.TryGetResource(tc.X, tc.Z, out amount) || amount.Amount <= 0)
                        {
                            targetIsStale = true;
                        }
                        else
                        {
                            long cellOccupant;
                            if (this.occupancy.TryGetOccupant(tc.X, tc.Z, out cellOccupant) && cellOccupant != 0)
                            {
                                this.economyRules.TryRemoveResourceCell(tc.X, tc.Z);
                                targetIsStale = true;
                            }
                            else if (!this.occupancy.IsStaticWalkable(tc.X, tc.Z))
                            {
                                targetIsStale = true;
                            }
                        }
                    }

                    if (targetIsStale)
                    {
                        unit.TargetFieldCell = null;
                        unit.StuckHarvestTime = 0;
                        // A stale target always leads to a next action. A full unit goes to the
                        // refinery. Otherwise the unit retargets the nearest cell and stays in
                        // MovingToField, delivers any partial cargo, or stops in Idle when empty.
                        if (unit.Cargo >= cap - 0.01)
                        {
                            unit.State = HarvesterState.ReturningToRefinery;
                        }
                        else
                        {
                            var nextNearest = this.FindNearestTiberium(unitPos);
                            if (nextNearest.HasValue)
                            {
                                unit.TargetFieldCell = new CellCoordinate(nextNearest.Value.CellX, nextNearest.Value.CellZ);
                                motion.RequestMove(unit.Key, FieldWorld(nextNearest.Value.CellX, nextNearest.Value.CellZ));
                            }
                            else if (unit.Cargo > 0)
                            {
                                unit.State = HarvesterState.ReturningToRefinery;
                            }
                            else
                            {
                                unit.State = HarvesterState.Idle;
                                motion.Stop(unit.Key);
                            }
                        }
                        break;
                    }

                    // Arrival is measured against the world center of the freshly read resource
                    // cell.
                    var goal = FieldWorld(amount.CellX, amount.CellZ);
                    var dist = FlatDistance(unitPos, goal);
                    if (dist <= 6.5)
                    {
                        unit.State = HarvesterState.Harvesting;
                        unit.StuckHarvestTime = 0;
                        motion.Stop(unit.Key);
                    }
                    else
                    {
                        // Two stuck signals apply: travel time toward the current target beyond 8
                        // seconds, or the adapter reporting more than 2.5 seconds stuck. Either
                        // one retargets to the nearest other cell, excluding the current one.
                        unit.StuckHarvestTime += dt;
                        var stuckSec = motion.StuckSeconds(unit.Key);
                        if (unit.StuckHarvestTime > 8.0 || stuckSec > 2.5)
                        {
                            unit.StuckHarvestTime = 0;
                            var alt = this.FindNearestTiberium(unitPos, null, unit.TargetFieldCell);
                            if (alt.HasValue)
                            {
                                unit.TargetFieldCell = new CellCoordinate(alt.Value.CellX, alt.Value.CellZ);
                                motion.RequestMove(unit.Key, FieldWorld(alt.Value.CellX, alt.Value.CellZ));
                            }
                            else if (unit.Cargo > 0)
                            {
                                unit.State = HarvesterState.ReturningToRefinery;
                            }
                            else
                            {
                                // With no alternative cell and no cargo, the unit pauses 4 seconds
                                // in Waiting instead of searching again every tick.
                                unit.State = HarvesterState.Waiting;
                                unit.HarvestWait = 4.0;
                                motion.Stop(unit.Key);
                            }
                        }
                        else if (!motion.HasMoveTarget(unit.Key))
                        {
                            // Reissues the move when the adapter holds no target but neither stuck
                            // limit has been reached.
                            motion.RequestMove(unit.Key, goal);
                        }
                    }
                    break;
                }
                case HarvesterState.Harvesting:
                {
                    // Uses the same staleness checks as MovingToField except walkability, so a
                    // unit already harvesting keeps its cell even if the cell has become
                    // statically unwalkable.
                    var targetIsStale = false;
                    ResourceCellSnapshot amount = default;
                    if (!unit.TargetFieldCell.HasValue)
                    {
                        targetIsStale = true;
                    }
                    else
                    {
                        var tc = unit.TargetFieldCell.Value;
                        if (!this.economyRules.TryGetResource(tc.X, tc.Z, out amount) || amount.Amount <= 0)
                        {
                            targetIsStale = true;
                        }
                        else
                        {
                            long cellOccupant;
                            if (this.occupancy.TryGetOccupant(tc.X, tc.Z, out cellOccupant) && cellOccupant != 0)
                            {
                                this.economyRules.TryRemoveResourceCell(tc.X, tc.Z);
                                targetIsStale = true;
                            }
                        }
                    }

                    if (targetIsStale)
                    {
                        // Unlike MovingToField, an empty unit with no other field goes Idle here
                        // without a Stop call.
                        unit.TargetFieldCell = null;
                        if (unit.Cargo >= cap - 0.01)
                        {
                            unit.State = HarvesterState.ReturningToRefinery;
                        }
                        else
                        {
                            var nextNearest = this.FindNearestTiberium(unitPos);
                            if (nextNearest.HasValue)
                            {
                                unit.TargetFieldCell = new CellCoordinate(nextNearest.Value.CellX, nextNearest.Value.CellZ);
                                unit.State = HarvesterState.MovingToField;
                                unit.StuckHarvestTime = 0;
                                motion.RequestMove(unit.Key, FieldWorld(nextNearest.Value.CellX, nextNearest.Value.CellZ));
                            }
                            else if (unit.Cargo > 0)
                            {
                                unit.State = HarvesterState.ReturningToRefinery;
                            }
                            else
                            {
                                unit.State = HarvesterState.Idle;
                            }
                        }
                        break;
                    }

                    // Harvest at the unit's rate, limited to the space left; each drained unit of ore is worth
                    // the cell's value multiplier in cargo.
                    var cellValue = CellValue(amount.CellX, amount.CellZ);
                    // The request is in ore units. Dividing the free cargo space by the cell value
                    // keeps the cargo gain within capacity. Example: rate 10, dt 0.5, capacity
                    // 100, cargo 95 and value 2 give min(5, 2.5) = 2.5 ore; draining all of it
                    // adds 5 cargo and reaches 100.
                    var added = Math.Min(harvestRateConst * dt, (cap - unit.Cargo) / cellValue);
                    if (added > 0
                        && this.economyRules.TryHarvest(amount.CellX, amount.CellZ, added, out var drained)
                        && drained > 0)
                    {
                        // Cargo is clamped to capacity in case the drained amount times the value
                        // overshoots. The new cargo is then pushed to the authority's entity state
                        // along with the unchanged position, heading and hit points.
                        unit.Cargo = Math.Min(cap, unit.Cargo + drained * cellValue);
                        authority.TryUpdateEntity(unit.Key, entity.Owner, entity.Position, entity.HeadingRadians, entity.HitPoints, unit.Cargo);
                    }

                    // A unit that is now full heads home. Otherwise the cell is read again, and if
                    // this tick emptied it the unit retargets, delivers or idles the same way as
                    // for a stale target.
                    if (unit.Cargo >= cap - 0.01)
                    {
                        unit.State = HarvesterState.ReturningToRefinery;
                    }
                    else if (!this.economyRules.TryGetResource(amount.CellX, amount.CellZ, out var currentCell) || currentCell.Amount <= 0)
                    {
                        unit.TargetFieldCell = null;
                        var nextNearest = this.FindNearestTiberium(unitPos);
                        if (nextNearest.HasValue)
                        {
                            unit.TargetFieldCell = new CellCoordinate(nextNearest.Value.CellX, nextNearest.Value.CellZ);
                            unit.State = HarvesterState.MovingToField;
                            unit.StuckHarvestTime = 0;
                            motion.RequestMove(unit.Key, FieldWorld(nextNearest.Value.CellX, nextNearest.Value.CellZ));
                        }
                        else if (unit.Cargo > 0)
                        {
                            unit.State = HarvesterState.ReturningToRefinery;
                        }
                        else
                        {
                            unit.State = HarvesterState.Idle;
                        }
                    }
                    break;
                }
                case HarvesterState.ReturningToRefinery:
                {
                    // Refinery and dock are recomputed every tick. The unit therefore switches to
                    // a closer refinery as it travels and follows the dock face nearest its
                    // current approach. With no refinery left it stops and waits 4 seconds.
                    var refinery = this.FindNearestRefinery(unit.Owner, unitPos);
                    if (refinery == null)
                    {
                        unit.State = HarvesterState.Waiting;
                        unit.HarvestWait = 4.0;
                        unit.TargetRefineryKey = null;
                        motion.Stop(unit.Key);
                        break;
                    }

                    unit.TargetRefineryKey = refinery.Key;
                    var dock = GetDockingPoint(refinery, unitPos);
                    var distToRef = FlatDistance(unitPos, dock);
                    // Depositing begins within 7 units of the dock. Farther away, a move is
                    // requested only when the adapter has no target, so a path in progress is not
                    // restarted every tick.
                    if (distToRef < 7.0)
                    {
                        unit.State = HarvesterState.Depositing;
                        motion.Stop(unit.Key);
                    }
                    else
                    {
                        if (!motion.HasMoveTarget(unit.Key))
                        {
                            motion.RequestMove(unit.Key, dock);
                        }
                    }
                    break;
                }
                case HarvesterState.Depositing:
                {
                    // Deposits at most rate times dt per tick, and nothing here rechecks the
                    // refinery. Example: rate 50, dt 0.1 and cargo 3 deposit 3 units, credit 3
                    // times the income multiplier, pass 3 to the hook, and empty the unit in one
                    // tick.
                    var depositAmt = Math.Min(depositRateConst * dt, unit.Cargo);
                    if (depositAmt > 0)
                    {
                        unit.Cargo -= depositAmt;
                        // Only the units actually delivered this pass are credited; IncomeMultiplier scales the
                        // credited money, not the cargo.
                        this.economyRules.AddCredits(unit.Owner, depositAmt * this.economyRules.Options.IncomeMultiplier);
                        // The hook runs after the credits are added and receives raw units, not
                        // the multiplied credits.
                        this.DepositHook?.Invoke(unit.Owner, depositAmt);
                        authority.TryUpdateEntity(unit.Key, entity.Owner, entity.Position, entity.HeadingRadians, entity.HitPoints, unit.Cargo);
                    }
                    // Residual cargo of 0.01 or less is zeroed and written back. The unit then
                    // returns to Idle with its hold cleared, so the next Step sends it back to the
                    // fields.
                    if (unit.Cargo <= 0.01)
                    {
                        unit.Cargo = 0;
                        authority.TryUpdateEntity(unit.Key, entity.Owner, entity.Position, entity.HeadingRadians, entity.HitPoints, 0);
                        unit.State = HarvesterState.Idle;
                        unit.ManualHold = false;
                        unit.TargetRefineryKey = null;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a new snapshot from the record, or returns null for an untracked key. The last
        /// argument marks whether the unit is in Harvesting.
        /// </summary>
        public HarvesterSnapshot GetSnapshot(EntityKey key)
        {
            TrackedHarvester tracked;
            if (trackedHarvesters.TryGetValue(key, out tracked))
                return new HarvesterSnapshot(tracked.Key, tracked.Owner, tracked.State, tracked.Cargo, tracked.Capacity, tracked.TargetFieldCell, tracked.TargetRefineryKey, tracked.State == HarvesterState.Harvesting);
            return null;
        }

        public bool TryGetSnapshot(EntityKey key, out HarvesterSnapshot snapshot)
        {
            snapshot = GetSnapshot(key);
            return snapshot != null;
        }

        public ReadOnlyCollection<HarvesterSnapshot> SnapshotHarvesters()
        {
            // Copies every record and sorts the copies by entity id, so the order is the same on
            // every run regardless of dictionary enumeration.
            var list = new List<HarvesterSnapshot>(trackedHarvesters.Count);
            foreach (var kvp in trackedHarvesters)
            {
                var t = kvp.Value;
                list.Add(new HarvesterSnapshot(t.Key, t.Owner, t.State, t.Cargo, t.Capacity, t.TargetFieldCell, t.TargetRefineryKey, t.State == HarvesterState.Harvesting));
            }
            list.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));
            return list.AsReadOnly();
        }

        /// <summary>
        /// Mutable per-harvester record. It lives only in the tracking dictionary, and snapshots
        /// copy its fields out rather than exposing it.
        /// </summary>
        private sealed class TrackedHarvester
        {
            public EntityKey Key { get; }
            public long Owner { get; set; }
            public HarvesterState State { get; set; }
            public double Cargo { get; set; }
            public double Capacity { get; set; }
            public double HarvestRate { get; set; }
            /// <summary>
            /// Cell currently being approached or harvested; null between targets.
            /// </summary>
            public CellCoordinate? TargetFieldCell { get; set; }
            public EntityKey? TargetRefineryKey { get; set; }
            public WorldPosition? ManualMoveTarget { get; set; }
            /// <summary>
            /// Set when a manual order ends with nothing to harvest nearby, or on salvage. While it
            /// is set and the unit is not full, the Idle case does nothing.
            /// </summary>
            public bool ManualHold { get; set; }
            /// <summary>
            /// Set when a manual order ends on salvageable material: the harvester stays Idle there instead of
            /// falling through to a tiberium search, until the material is gone or ReleaseManualHold is called.
            /// A new manual move clears it.
            /// </summary>
            public bool SalvageHold { get; set; }
            /// <summary>
            /// Seconds spent in MovingToField since the last retarget or arrival, compared against
            /// the 8-second limit.
            /// </summary>
            public double StuckHarvestTime { get; set; }
            /// <summary>
            /// Seconds left in Waiting, set to 6 or 4 depending on which case entered the state.
            /// </summary>
            public double HarvestWait { get; set; }

            /// <summary>
            /// New records start with no targets, no holds and zeroed timers; both registration
            /// callers pass Idle as the state.
            /// </summary>
            public TrackedHarvester(EntityKey key, long owner, HarvesterState state, double cargo, double capacity, double harvestRate)
            {
                Key = key;
                Owner = owner;
                State = state;
                Cargo = cargo;
                Capacity = capacity;
                HarvestRate = harvestRate;
                TargetFieldCell = null;
                TargetRefineryKey = null;
                ManualMoveTarget = null;
                ManualHold = false;
                StuckHarvestTime = 0;
                HarvestWait = 0;
            }
        }
    }
}
