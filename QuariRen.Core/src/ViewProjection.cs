/*
 * Builds one team's view of a match from the live state: it keeps only the entities replicated to
 * that team, disguises decoys, and adds building progress, aim, rank and presentation flags to
 * each entity. It also keeps the combat readouts whose origin or impact the team can see, the fog
 * cells, and optional feed data such as abilities, crates, support, captures, transports, wrecks,
 * garrisons and supply trucks. TryCreateReusing does the work, and TryCreate and Create wrap it.
 * When given a previous projection for the same match stamp and viewer team, it reuses unchanged
 * entity DTOs and the fog object by reference instead of allocating new ones. Each feed list is
 * capped at 256 items. Data meant only for the viewer's own side is included only when the feed's
 * viewer owner belongs to the viewer team.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core {
    public sealed class ViewProjection {
        /// <summary>
        /// Upper bound on the items kept from each feed list. The entity loop has its own, larger
        /// cap of 16384.
        /// </summary>
        const int MaxFeedItems = 256;
        public ViewStormDto Storm { get; }

        /// <summary>
        /// The constructor turns a null identity into an empty string, and ContentRevision below
        /// simply returns this same value.
        /// </summary>
        public string ContentIdentity { get; }
        public string ContentRevision => ContentIdentity;
        public string RulesVersion { get; }
        public string RulesRevision => RulesVersion;
        /// <summary>
        /// TryCreateReusing passes the team's fog revision from TeamVisibility here, not a separate
        /// match counter.
        /// </summary>
        public long Revision { get; }
        public double ServerTime { get; }
        public int ViewerTeam { get; }
        /// <summary>
        /// Every projection is reported as full, with no base revision.
        /// </summary>
        public string Kind => "full";
        public long? BaseRevision => null;
        public MatchStamp Stamp { get; }
        public ReadOnlyCollection<ViewEntityDto> Entities { get; }
        public ReadOnlyCollection<ProjectedReadoutDto> Readouts { get; }
        public ViewFogDto Fog { get; }
        public ReadOnlyCollection<ProjectedAbilityReadoutDto> AbilityReadouts { get; }
        public ReadOnlyCollection<ViewCrateDto> Crates { get; }
        public ReadOnlyCollection<ViewSupportDto> OwnSupport { get; }
        public ReadOnlyCollection<ViewCaptureDto> OwnCaptures { get; }
        public ReadOnlyCollection<ViewTransportDto> OwnTransports { get; }
        public ReadOnlyCollection<ViewUnitAbilityDto> OwnUnitAbilities { get; }
        public ReadOnlyCollection<ViewAbilityStatusDto> OwnAbilities { get; }
        public ReadOnlyCollection<WreckSnapshot> Wrecks { get; }
        public ReadOnlyCollection<GarrisonStructureSnapshot> Garrisons { get; }
        /// <summary>
        /// These five properties have public setters and are filled only after construction, and
        /// only when feeds are supplied and the viewer team is above zero. Otherwise they stay
        /// null. OwnOrders, SupplyTrucks and OwnReclaimArmed can stay null even when feeds are
        /// given.
        /// </summary>
        public IReadOnlyList<ControlPointSnapshot> ControlPoints { get; set; }
        public IReadOnlyList<BridgeSnapshot> Bridges { get; set; }
        public IReadOnlyList<OwnOrderSnapshot> OwnOrders { get; set; }
        public IReadOnlyList<ViewSupplyTruckDto> SupplyTrucks { get; set; }
        public IReadOnlyList<EntityKey> OwnReclaimArmed { get; set; }

        public ViewProjection(
            string contentIdentity,
            string rulesVersion,
            long revision,
            double serverTime,
            int viewerTeam,
            MatchStamp stamp,
            IList<ViewEntityDto> entities,
            IList<ProjectedReadoutDto> readouts,
            ViewFogDto fog,
            IList<ProjectedAbilityReadoutDto> abilityReadouts = null,
            IList<ViewCrateDto> crates = null,
            IList<ViewSupportDto> ownSupport = null,
            IList<ViewCaptureDto> ownCaptures = null,
            IList<ViewTransportDto> ownTransports = null,
            IList<ViewUnitAbilityDto> ownUnitAbilities = null,
            IList<ViewAbilityStatusDto> ownAbilities = null,
            ViewStormDto storm = null,
            IList<WreckSnapshot> wrecks = null,
            IList<GarrisonStructureSnapshot> garrisons = null) {
            // The optional lists go through Copy, so later changes to the caller's lists do not
            // show up here. Null lists become empty collections.
            Storm = storm;
            Wrecks = Copy(wrecks);
            Garrisons = Copy(garrisons);
            AbilityReadouts = Copy(abilityReadouts);
            Crates = Copy(crates);
            OwnSupport = Copy(ownSupport);
            OwnCaptures = Copy(ownCaptures);
            OwnTransports = Copy(ownTransports);
            OwnUnitAbilities = Copy(ownUnitAbilities);
            OwnAbilities = Copy(ownAbilities);
            ContentIdentity = contentIdentity ?? string.Empty;
            RulesVersion = rulesVersion ?? string.Empty;
            Revision = revision;
            ServerTime = serverTime;
            ViewerTeam = viewerTeam;
            Stamp = stamp;
            // Entities and readouts are wrapped in ReadOnlyCollection without copying, so the
            // wrapper reads through to the list passed in.
            Entities = new ReadOnlyCollection<ViewEntityDto>(entities ?? Array.Empty<ViewEntityDto>());
            Readouts = new ReadOnlyCollection<ProjectedReadoutDto>(readouts ?? Array.Empty<ProjectedReadoutDto>());
            Fog = fog;
        }

        /// <summary>
        /// Passes no previous projection, so nothing is reused and every entity DTO and the fog
        /// object are built fresh.
        /// </summary>
        public static bool TryCreate(MatchState state, TeamVisibility visibility,
            int viewerTeam, double serverTime, out ViewProjection projection, MatchStamp? expectedStamp = null,
            IEnumerable<CombatReadout> readouts = null, Func<EntityKey, EntityKey?> targetResolver = null,
            Func<EntityKey, BuildingSnapshot> buildingResolver = null, ViewFeedSources feeds = null,
            Func<EntityKey, int> rankResolver = null) => TryCreateReusing(
                state, visibility, viewerTeam, serverTime, null, out projection, expectedStamp, readouts,
                targetResolver, buildingResolver, feeds, rankResolver);

        /// <summary>
        /// Returns false and leaves projection null when the inputs are unusable or the stamps
        /// disagree. Otherwise it always returns true.
        /// </summary>
        public static bool TryCreateReusing(MatchState state, TeamVisibility visibility,
            int viewerTeam, double serverTime, ViewProjection previous, out ViewProjection projection,
            MatchStamp? expectedStamp = null,
            IEnumerable<CombatReadout> readouts = null, Func<EntityKey, EntityKey?> targetResolver = null,
            Func<EntityKey, BuildingSnapshot> buildingResolver = null, ViewFeedSources feeds = null,
            Func<EntityKey, int> rankResolver = null) {
            // Set first so that every early false return leaves the out value null.
            projection = null;
            // A viewer team of 0 is accepted, but readouts and all feed data are then skipped
            // further down.
            if (state == null || visibility == null || viewerTeam < 0 || !CoreLimits.Finite(serverTime)) {
                return false;
            }
            if (expectedStamp.HasValue && !expectedStamp.Value.Equals(state.Stamp)) {
                return false;
            }
            // The visibility data must describe the same match stamp as the state; otherwise fog
            // and replication checks would refer to a different match.
            if (!visibility.Stamp.Equals(state.Stamp)) {
                return false;
            }
            // Reuse is allowed only when the previous projection was built for the same match
            // stamp and the same viewer team.
            bool link = previous != null && previous.Stamp.Equals(state.Stamp)
                && previous.ViewerTeam == viewerTeam;
            // World size of one grid cell, used for building selection radii. For example, a map
            // width of 256 over a grid width of 128 gives 2.
            double gridWidth = state.MapWidth / state.GridWidth;
            ReadOnlyCollection<EntityState> source = state.SnapshotEntities();
            // Entities past the first 16384 in the snapshot are not projected.
            int count = Math.Min(source.Count, 16384);
            var entities = new List<ViewEntityDto>(count);
            ReadOnlyCollection<ViewEntityDto> priorEntities = link ? previous.Entities : null;
            int priorCount = priorEntities?.Count ?? 0;
            // Index into the previous entity list. It only moves forward, so the reuse lookup
            // works as a single merge pass. This finds matches only when both lists are in
            // ascending (Kind, Id) order; a missed match just builds a new DTO.
            int cursor = 0;
            for (int index = 0; index < count; index++) {
                EntityState entity = source[index];
                if (!visibility.IsReplicatedTo(viewerTeam, entity)) {
                    continue;
                }
                // Unowned entities, and entities whose owner is missing or not participating,
                // project as team 0 with the Vanguard faction.
                int team = 0;
                Faction faction = Faction.Vanguard;
                if (entity.Owner != 0
                    && state.TryGetPlayer(entity.Owner, out RosterEntry player)
                    && player.Participating) {
                    team = player.Team;
                    faction = player.Faction;
                }
                string projectedDefinition = entity.DefinitionId;
                bool projectedAlive = entity.HitPoints > 0d;
                // The health fraction is clamped to 0..1, so 150 of 100 hit points gives 1. A zero
                // or negative maximum gives 0.
                double projectedHealth = entity.MaxHitPoints > 0d
                    ? Math.Max(0d, Math.Min(1d, entity.HitPoints / entity.MaxHitPoints))
                    : 0d;
                // Only viewers on a team other than the decoy's team see the disguise. The decoy's
                // own team sees its real definition and health.
                if (entity.Key.Kind == EntityKind.Unit && SupplyConfig.IsDecoy(projectedDefinition)
                    && team != viewerTeam) {
                    // Other teams cannot tell a decoy from the real unit;
                    // it renders as HeavyTank with a disguised health bar.
                    projectedDefinition = "HeavyTank";
                    // The disguised bar is scaled against the faction's HeavyTank hit points,
                    // falling back to the entity's own maximum if that unit is not in the catalog.
                    double nominal = FactionCatalog.TryUnit(faction, "HeavyTank", out UnitDefinition heavy)
                        ? heavy.Hp : entity.MaxHitPoints;
                    projectedHealth = SupplyConfig.DisguisedHealthFraction(entity.HitPoints,
                        entity.MaxHitPoints, nominal);
                }
                // Uses the projected definition, but units always get the fixed 1.5 radius, so a
                // disguised decoy's radius does not change.
                double radius = GetSelectionRadius(entity.Key.Kind, projectedDefinition, gridWidth);
                bool isBuilt = true;
                double buildProgress = 1d;
                // Without a resolver, or when the resolver returns nothing or a different key, a
                // building counts as fully built with progress 1.
                if (entity.Key.Kind == EntityKind.Building && buildingResolver != null) {
                    BuildingSnapshot building = buildingResolver(entity.Key);
                    if (building != null && building.Key.Equals(entity.Key)) {
                        isBuilt = building.IsBuilt;
                        // A NaN or infinite build progress projects as 0, and finite values are
                        // clamped to 0..1.
                        buildProgress = CoreLimits.Finite(building.BuildProgress)
                            ? Math.Max(0d, Math.Min(1d, building.BuildProgress))
                            : 0d;
                    }
                }
                EntityKey? targetKey = targetResolver?.Invoke(entity.Key);
                WorldPosition? aimPosition = null;
                double? aimYaw = null;
                // The target is kept only if it exists and is replicated to this viewer. Otherwise
                // the key is cleared, so the entity does not reveal what it is aiming at.
                if (targetKey.HasValue && state.TryGetEntity(targetKey.Value, out EntityState target)) {
                    if (visibility.IsReplicatedTo(viewerTeam, target)) {
                        aimPosition = target.Position;
                        // The yaw comes from the negated offsets. For example, a target 10 units
                        // along +X gives Atan2(-10, -0), about -π/2.
                        double deltaX = -(target.Position.X - entity.Position.X);
                        double deltaZ = -(target.Position.Z - entity.Position.Z);
                        aimYaw = Math.Atan2(deltaX, deltaZ);
                    } else {
                        targetKey = null;
                    }
                } else {
                    targetKey = null;
                }
                int rank = 0;
                if (entity.Key.Kind == EntityKind.Unit && rankResolver != null) {
                    // Negative ranks from the resolver are raised to 0. Non-units and calls
                    // without a resolver always get rank 0.
                    rank = Math.Max(0, rankResolver(entity.Key));
                }
                bool projectedReversing = false;
                bool projectedGarrisoned = false;
                if (entity.Key.Kind == EntityKind.Unit && feeds != null) {
                    // Presentation flags; a failing feed counts as false.
                    try {
                        // A missing delegate counts as false, the same as a delegate that throws.
                        projectedReversing = feeds.IsReversing != null && feeds.IsReversing(entity.Key);
                    } catch {
                        projectedReversing = false;
                    }
                    try {
                        projectedGarrisoned = feeds.IsGarrisoned != null && feeds.IsGarrisoned(entity.Key);
                    } catch {
                        projectedGarrisoned = false;
                    }
                }
                ViewEntityDto dto = null;
                if (link && priorEntities != null) {
                    // Skips previous entries whose (Kind, Id) sorts before the current entity.
                    // Those belong to entities that are no longer replicated.
                    while (cursor < priorCount
                        && (priorEntities[cursor].Key.Kind < entity.Key.Kind
                            || (priorEntities[cursor].Key.Kind == entity.Key.Kind
                                && priorEntities[cursor].Key.Id < entity.Key.Id))) {
                        cursor++;
                    }
                    if (cursor < priorCount) {
                        ViewEntityDto old = priorEntities[cursor];
                        // A key match moves the cursor forward even when the DTO is rebuilt, so
                        // each previous entry is compared at most once.
                        if (old.Key.Equals(entity.Key)) {
                            // Every projected field must match exactly. Any difference, even a
                            // tiny position change, builds a new DTO. The nullable aim yaw
                            // comparison is true when both values are null.
                            if (old.Owner == entity.Owner
                                && old.Team == team && old.Faction == faction && old.Kind == entity.Key.Kind
                                && string.Equals(old.DefinitionId, projectedDefinition, StringComparison.Ordinal)
                                && old.Position.X == entity.Position.X && old.Position.Y == entity.Position.Y
                                && old.Position.Z == entity.Position.Z && old.SelectionRadius == radius
                                && old.IsAlive == projectedAlive
                                && old.HealthFraction == projectedHealth && old.IsBuilt == isBuilt
                                && old.BuildProgress == buildProgress && Nullable.Equals(old.TargetKey, targetKey)
                                && old.AimPosition.HasValue == aimPosition.HasValue
                                && (!aimPosition.HasValue
                                    || (old.AimPosition.Value.X == aimPosition.Value.X
                                        && old.AimPosition.Value.Y == aimPosition.Value.Y
                                        && old.AimPosition.Value.Z == aimPosition.Value.Z))
                                && old.AimYaw == aimYaw
                                && old.Rank == rank
                                && old.IsReversing == projectedReversing
                                && old.IsGarrisoned == projectedGarrisoned) {
                                // Reusing the old instance keeps an unchanged entity's object
                                // identity the same across successive projections.
                                dto = old;
                            }
                            cursor++;
                        }
                    }
                }
                entities.Add(dto ?? new ViewEntityDto(entity.Key, entity.Owner, team,
                    entity.Key.Kind, projectedDefinition,
                    entity.Position, radius, projectedAlive,
                    projectedHealth, isBuilt, buildProgress, targetKey, aimPosition, aimYaw, rank,
                    projectedReversing, projectedGarrisoned, faction));
            }
            var projected = new List<ProjectedReadoutDto>();
            // Team 0 gets no combat readouts.
            if (readouts != null && viewerTeam > 0) {
                foreach (CombatReadout readout in readouts) {
                    if (!readout.Stamp.Equals(state.Stamp)) {
                        continue;
                    }
                    // A readout is kept if either end can be seen. Each end's details are then
                    // revealed on its own.
                    bool originVisible = visibility.IsPositionVisible(viewerTeam, readout.Origin);
                    bool impactVisible = visibility.IsPositionVisible(viewerTeam, readout.Position);
                    if (!originVisible && !impactVisible) {
                        continue;
                    }
                    // A shot fired from fog at a visible unit keeps the target and impact
                    // position, but the attacker and origin become null. The attacker is also
                    // dropped if its key is invalid or belongs to another match.
                    EntityKey? attacker = originVisible && readout.Attacker.IsValid
                        && readout.Attacker.MatchUid == state.MatchUid ? readout.Attacker : (EntityKey?)null;
                    WorldPosition? origin = originVisible ? readout.Origin : (WorldPosition?)null;
                    EntityKey? target = impactVisible && readout.Target.IsValid ? readout.Target : (EntityKey?)null;
                    WorldPosition? position = impactVisible ? readout.Position : (WorldPosition?)null;
                    projected.Add(new ProjectedReadoutDto(readout.Kind, attacker,
                        target, origin, position, readout.Weapon, readout.Damage, readout.ImpactAt));
                }
            }
            long fogRevision = visibility.GetRevision(viewerTeam);
            bool revealAll = visibility.IsRevealed(viewerTeam);
            ViewFogDto fog;
            // The previous fog object is reused only when its revision, team, grid size and
            // reveal-all flag all still match.
            if (link && previous.Fog != null && previous.Fog.Revision == fogRevision
                && previous.Fog.ViewerTeam == viewerTeam
                && previous.Fog.GridWidth == state.GridWidth
                && previous.Fog.GridHeight == state.GridHeight
                && previous.Fog.RevealAll == revealAll) {
                fog = previous.Fog;
            } else {
                IReadOnlyCollection<int> visible = visibility.GetVisibleCells(viewerTeam);
                IReadOnlyCollection<int> explored = visibility.GetExploredCells(viewerTeam);
                // Cell collections that already implement IList are passed through without copying
                // here. Other collections are copied into a new list, and null becomes an empty
                // array.
                IList<int> visibleCells = visible is IList<int> listVisible
                    ? listVisible : (visible == null ? (IList<int>)Array.Empty<int>() : new List<int>(visible));
                IList<int> exploredCells = explored is IList<int> listExplored
                    ? listExplored : (explored == null ? (IList<int>)Array.Empty<int>() : new List<int>(explored));
                fog = new ViewFogDto(fogRevision, viewerTeam, state.GridWidth, state.GridHeight,
                    visibleCells, exploredCells, revealAll);
            }
            var abilityReadouts = new List<ProjectedAbilityReadoutDto>();
            var crates = new List<ViewCrateDto>();
            var support = new List<ViewSupportDto>();
            var captures = new List<ViewCaptureDto>();
            var transports = new List<ViewTransportDto>();
            var unitAbilities = new List<ViewUnitAbilityDto>();
            var abilities = new List<ViewAbilityStatusDto>();
            // Feed projection needs both a feed source and a viewer team above zero.
            if (feeds != null && viewerTeam > 0) {
                ProjectFeeds(state, visibility, viewerTeam, feeds, abilityReadouts, crates, support,
                    captures, transports, unitAbilities, abilities);
            }
            var wrecks = new List<WreckSnapshot>();
            var garrisons = new List<GarrisonStructureSnapshot>();
            if (feeds != null && viewerTeam > 0) {
                ProjectWrecksAndGarrisons(state, visibility, viewerTeam, feeds, wrecks, garrisons,
                    link ? previous : null);
            }
            // The projection's Revision argument is the fog revision read above.
            projection = new ViewProjection(
                state.ContentRevision,
                state.RulesRevision,
                fogRevision,
                serverTime,
                viewerTeam,
                state.Stamp,
                entities,
                projected,
                fog,
                abilityReadouts,
                crates,
                support,
                captures,
                transports,
                unitAbilities,
                abilities,
                feeds?.Storm?.Stamp.Equals(state.Stamp) == true
                    ? new ViewStormDto(feeds.Storm.Active, feeds.Storm.StartedAt, feeds.Storm.EndsAt)
                    : null,
                wrecks,
                garrisons);
            // These values are assigned after construction through the public setters.
            if (feeds != null && viewerTeam > 0) {
                ViewProjection v = projection;
                // Control points and bridges are passed through as given, with no visibility
                // filter or item cap.
                v.ControlPoints = feeds.ControlPoints;
                v.Bridges = feeds.Bridges;
                // Own orders are exposed only when the feed's viewer owner is a participating
                // player on the viewer team.
                if (feeds.ViewerOwner != 0 && TeamOf(state, feeds.ViewerOwner) == viewerTeam) {
                    v.OwnOrders = feeds.OwnOrders;
                }
                if (feeds.SupplyTrucks != null) {
                    v.SupplyTrucks = ProjectSupply(state, visibility, viewerTeam, feeds);
                }
                // Raw unit ids become unit keys in this match. An id is kept only if that unit
                // exists and belongs to the feed's viewer owner, up to the feed cap.
                if (feeds.ReclaimArmedUnitIds != null) {
                    var armed = new List<EntityKey>();
                    foreach (long unitId in feeds.ReclaimArmedUnitIds) {
                        if (armed.Count >= MaxFeedItems) {
                            break;
                        }
                        var key = new EntityKey(state.MatchUid, EntityKind.Unit, unitId);
                        if (state.TryGetEntity(key, out EntityState e) && e.Owner == feeds.ViewerOwner) {
                            armed.Add(key);
                        }
                    }
                    v.OwnReclaimArmed = armed.AsReadOnly();
                }
            }
            return true;
        }

        /// <summary>
        /// Lists supply trucks that exist, are alive and are replicated to the viewer. Trucks owned
        /// by the viewer get full detail; others show only state, transition time and radius, with
        /// fill 0, cargo 0 and no charge end.
        /// </summary>
        static List<ViewSupplyTruckDto> ProjectSupply(
            MatchState state, TeamVisibility visibility, int viewerTeam, ViewFeedSources feeds) {
            var result = new List<ViewSupplyTruckDto>();
            long viewerOwner = feeds.ViewerOwner;
            bool own = viewerOwner != 0 && TeamOf(state, viewerOwner) == viewerTeam;
            foreach (SupplyTruckSnapshot t in feeds.SupplyTrucks) {
                // The cap counts added trucks, so skipped entries do not use up room.
                if (result.Count >= MaxFeedItems) {
                    break;
                }
                if (t == null || !state.TryGetEntity(t.Truck, out EntityState truck) || truck.HitPoints <= 0d
                    || !visibility.IsReplicatedTo(viewerTeam, truck)) {
                    continue;
                }
                bool ours = own && t.Owner == viewerOwner;
                result.Add(ours
                    ? new ViewSupplyTruckDto(t.Truck, true, t.State, t.TransitionEndsAt, t.Radius,
                        SupplyConfig.Fill(t.Pool), t.Cargo, t.ChargeEndsAt)
                    : new ViewSupplyTruckDto(t.Truck, false, t.State, t.TransitionEndsAt, t.Radius,
                        0d, 0, null));
            }
            return result;
        }

        static void ProjectWrecksAndGarrisons(
            MatchState state, TeamVisibility visibility, int viewerTeam, ViewFeedSources feeds,
            List<WreckSnapshot> wrecks, List<GarrisonStructureSnapshot> garrisons,
            ViewProjection previous) {
            // Wrecks are public arena state and are the same for every viewer.
            if (feeds.Wrecks != null) {
                // Null wrecks and wrecks with non-finite positions are dropped before the cap is
                // applied.
                foreach (WreckSnapshot wreck in feeds.Wrecks) {
                    if (wrecks.Count >= MaxFeedItems) {
                        break;
                    }
                    if (wreck != null && wreck.Position.IsFinite) {
                        wrecks.Add(wreck);
                    }
                }
            }
            if (feeds.Garrisons == null) {
                return;
            }
            foreach (GarrisonStructureSnapshot garrison in feeds.Garrisons) {
                // Once the cap is reached the loop keeps running but skips every remaining entry.
                if (garrison == null || garrisons.Count >= MaxFeedItems) {
                    continue;
                }
                // A garrison is shown unchanged when it has no occupants, when its occupants are
                // on the viewer team, or when its center is visible to the viewer.
                if (garrison.Occupants.Count == 0 || garrison.OccupantTeam == viewerTeam
                    || visibility.IsPositionVisible(viewerTeam, garrison.Center)) {
                    // The structure body is public arena state.
                    garrisons.Add(garrison);
                    continue;
                }
                // Never leak enemy garrison composition. Project empty
                // occupants while keeping the slot geometry.
                garrisons.Add(new GarrisonStructureSnapshot(garrison.Index, garrison.Role,
                    garrison.Center, garrison.SizeX, garrison.SizeZ, garrison.Height, garrison.State,
                    garrison.HitPoints, garrison.MaxHitPoints, 0L, 0, null, garrison.Slots));
            }
        }

        /// <summary>
        /// Makes a shallow copy into a new list, so the projection does not share the caller's
        /// list. Null gives an empty collection.
        /// </summary>
        static ReadOnlyCollection<T> Copy<T>(IList<T> source) =>
            new ReadOnlyCollection<T>(source != null ? new List<T>(source) : new List<T>());

        /// <summary>
        /// Returns 0 for owner 0, for an unknown owner and for a non-participating player.
        /// </summary>
        static int TeamOf(MatchState state, long owner) {
            return owner != 0 && state.TryGetPlayer(owner, out RosterEntry roster) && roster.Participating
                ? roster.Team : 0;
        }

        /// <summary>
        /// True only for a valid key from this match whose entity exists, is alive and belongs to
        /// the given owner. Owner 0 never qualifies.
        /// </summary>
        static bool OwnedBy(MatchState state, EntityKey key, long owner) {
            return owner != 0 && key.IsValid && key.MatchUid == state.MatchUid
                && state.TryGetEntity(key, out EntityState s) && s.HitPoints > 0d && s.Owner == owner;
        }

        /// <summary>
        /// Ability readouts and crates are projected for any viewer team above zero. Support,
        /// captures, transports, unit abilities and ability status are added only when the viewer
        /// owner is on the viewer team.
        /// </summary>
        static void ProjectFeeds(
            MatchState state, TeamVisibility visibility, int viewerTeam, ViewFeedSources feeds,
            List<ProjectedAbilityReadoutDto> abilityReadouts, List<ViewCrateDto> crates,
            List<ViewSupportDto> support, List<ViewCaptureDto> captures, List<ViewTransportDto> transports,
            List<ViewUnitAbilityDto> unitAbilities, List<ViewAbilityStatusDto> abilities) {
            long viewerOwner = feeds.ViewerOwner;
            bool own = viewerOwner != 0 && TeamOf(state, viewerOwner) == viewerTeam;
            MatchStamp stamp = state.Stamp;
            // Drop anything whose stamp does not match the live match.
            if (feeds.AbilityReadouts != null) {
                foreach (AbilityReadout readout in feeds.AbilityReadouts) {
                    if (abilityReadouts.Count >= MaxFeedItems) {
                        break;
                    }
                    if (readout == null || !readout.Stamp.Equals(stamp) || !readout.Position.IsFinite) {
                        continue;
                    }
                    // subtype marks readouts owned by the viewer. enemy is true when the owner's
                    // team equals the viewer team, so airdrops by the viewer's own team always
                    // pass, while other airdrops need a visible drop position.
                    bool subtype = own && readout.Owner == viewerOwner;
                    bool enemy = TeamOf(state, readout.Owner) == viewerTeam;
                    if (readout.Kind == CommandKind.Airdrop) {
                        if (!enemy && !visibility.IsPositionVisible(viewerTeam, readout.Position)) {
                            continue;
                        }
                    } else if (readout.Kind != CommandKind.IonStrike) {
                        continue;
                    }
                    WorldPosition? launch = null;
                    // The launch point is revealed only for the viewer's own readouts or when the
                    // viewer can see it, and only when it is finite.
                    if (readout.LaunchOrigin.HasValue && readout.LaunchOrigin.Value.IsFinite
                        && (subtype || visibility.IsPositionVisible(viewerTeam, readout.LaunchOrigin.Value))) {
                        launch = readout.LaunchOrigin.Value;
                    }
                    abilityReadouts.Add(new ProjectedAbilityReadoutDto(readout.Kind, readout.CueId,
                        subtype, readout.Position, launch, readout.StartedAt, readout.ImpactAt));
                }
            }
            if (feeds.Crates != null) {
                foreach (CrateSnapshot crate in feeds.Crates) {
                    if (crates.Count >= MaxFeedItems) {
                        break;
                    }
                    if (crate == null || !crate.Stamp.Equals(stamp)) {
                        continue;
                    }
                    // Crates appear only at positions the viewer currently sees.
                    if (!visibility.IsPositionVisible(viewerTeam, crate.Position)) {
                        continue;
                    }
                    crates.Add(new ViewCrateDto(crate.Id, crate.Kind, crate.Position));
                }
            }
            // Everything below requires the viewer owner to be a participating member of the
            // viewer team.
            if (!own) {
                return;
            }
            if (feeds.Support != null) {
                foreach (SupportSnapshot snapshot in feeds.Support) {
                    if (support.Count >= MaxFeedItems) {
                        break;
                    }
                    if (snapshot == null || !snapshot.Stamp.Equals(stamp)
                        || !OwnedBy(state, snapshot.Recipient, viewerOwner)) {
                        continue;
                    }
                    EntityKey? provider = null;
                    // The provider is named only if it exists and is replicated to the viewer.
                    // Support is still listed with a null provider otherwise.
                    if (snapshot.Provider.HasValue
                        && state.TryGetEntity(snapshot.Provider.Value, out EntityState p)
                        && visibility.IsReplicatedTo(viewerTeam, p)) {
                        provider = snapshot.Provider.Value;
                    }
                    support.Add(new ViewSupportDto(snapshot.Recipient, provider,
                        snapshot.IsRepairing, snapshot.IsHealing, snapshot.RemainingSeconds));
                }
            }
            if (feeds.Captures != null) {
                foreach (NeutralCaptureSnapshot snapshot in feeds.Captures) {
                    if (captures.Count >= MaxFeedItems) {
                        break;
                    }
                    // A capture needs the viewer's own live engineer and a target that exists and
                    // is replicated to the viewer.
                    if (snapshot == null || !snapshot.Stamp.Equals(stamp) || snapshot.Owner != viewerOwner
                        || !OwnedBy(state, snapshot.Engineer, viewerOwner)
                        || !state.TryGetEntity(snapshot.Target, out EntityState target)
                        || !visibility.IsReplicatedTo(viewerTeam, target)) {
                        continue;
                    }
                    captures.Add(new ViewCaptureDto(snapshot.Engineer, snapshot.Target,
                        Math.Max(0d, Math.Min(1d, CoreLimits.Finite(snapshot.Progress) ? snapshot.Progress : 0d))));
                }
            }
            if (feeds.Transports != null) {
                foreach (TransportSnapshot snapshot in feeds.Transports) {
                    if (transports.Count >= MaxFeedItems) {
                        break;
                    }
                    // A transport must be recorded as the viewer's and must still be a live entity
                    // owned by the viewer.
                    if (snapshot == null || !snapshot.Stamp.Equals(stamp) || snapshot.Owner != viewerOwner
                        || !OwnedBy(state, snapshot.Transport, viewerOwner)) {
                        continue;
                    }
                    transports.Add(new ViewTransportDto(snapshot.Transport, snapshot.Capacity,
                        snapshot.Passengers));
                }
            }
            if (feeds.UnitAbilities != null) {
                foreach (UnitAbilitySnapshot snapshot in feeds.UnitAbilities) {
                    if (unitAbilities.Count >= MaxFeedItems) {
                        break;
                    }
                    // The unit must be a live entity of this match owned by the viewer.
                    if (snapshot == null || !snapshot.Stamp.Equals(stamp)
                        || !OwnedBy(state, snapshot.Unit, viewerOwner)) {
                        continue;
                    }
                    unitAbilities.Add(new ViewUnitAbilityDto(snapshot.Unit, snapshot.Kind,
                        snapshot.ActiveUntil, snapshot.ReadyAt, snapshot.SpeedMultiplier));
                }
            }
            if (feeds.Abilities != null) {
                foreach (AbilitySnapshot snapshot in feeds.Abilities) {
                    if (abilities.Count >= MaxFeedItems) {
                        break;
                    }
                    // Ability status is matched on owner only, with no entity lookup.
                    if (snapshot == null || !snapshot.Stamp.Equals(stamp) || snapshot.Owner != viewerOwner) {
                        continue;
                    }
                    abilities.Add(new ViewAbilityStatusDto(snapshot.Kind, snapshot.Ability, snapshot.ReadyAt,
                        snapshot.Available, snapshot.Reason, snapshot.Initialized, snapshot.Unlocked));
                }
            }
        }

        /// <summary>
        /// Returns null wherever TryCreate would return false. No rank resolver is passed, so every
        /// entity gets rank 0.
        /// </summary>
        public static ViewProjection Create(MatchState state, TeamVisibility visibility,
            int viewerTeam, double serverTime, MatchStamp? expectedStamp = null,
            IEnumerable<CombatReadout> readouts = null, Func<EntityKey, EntityKey?> targetResolver = null,
            Func<EntityKey, BuildingSnapshot> buildingResolver = null, ViewFeedSources feeds = null) {
            return TryCreate(state, visibility, viewerTeam, serverTime, out ViewProjection projection,
                expectedStamp, readouts, targetResolver, buildingResolver, feeds)
                ? projection : null;
        }

        /// <summary>
        /// Buildings use half their larger footprint side in cells times the cell size. For
        /// example, a 3 by 2 footprint with cell size 2 gives 3. An unknown building gets one cell
        /// size, and every other kind gets 1.5.
        /// </summary>
        static double GetSelectionRadius(EntityKind kind, string definitionId, double gridSize) {
            if (kind == EntityKind.Building) {
                if (BuildingDefinitions.TryGet(definitionId, out BuildingDefinition definition)) {
                    return Math.Max(definition.FootprintX, definition.FootprintZ) * gridSize * 0.5d;
                }
                return gridSize;
            }
            return 1.5d;
        }
    }
}
