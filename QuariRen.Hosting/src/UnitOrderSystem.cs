/*
 * Turns player commands into per-unit orders, moves ordered units along navigation paths on each
 * movement tick, and runs automatic targeting, firing and retaliation on each combat tick. Commit
 * writes UnitOrder objects into records keyed by entity Id. MovementTick reads those records,
 * hands special order kinds to FollowLoad, FollowCapture, FollowStructure and FollowBridge, and
 * then lets StepUnit request and poll paths from navigation and write positions through the match
 * authority. CombatTick drains impacts, settles retaliations that have come due, rebuilds the
 * shared spatial index and picks targets for units and defense buildings. While CombatTick runs,
 * unit deaths are queued and flushed at its end, and the calls that remove records return without
 * doing any work. Bind must supply combat rules before Validate accepts any command; the other
 * rule hooks are optional.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting;

/// <summary>
/// Records are keyed by entity Id, but every lookup that matters also compares the whole EntityKey.
/// A record left behind by an earlier entity that had the same Id therefore counts as absent, and
/// GetOrCreate replaces it with a fresh record.
/// </summary>
internal sealed class UnitOrderSystem : ICommandHandler, IHarvesterMotion
{
    /// <summary>
    /// Hull radius that ground units pass to the traversal and advance checks. Air units pass 0, so
    /// only the cell the line crosses matters for them.
    /// </summary>
    public const double GroundHullRadius = 1.0;

    /// <summary>
    /// StepUnit treats a unit within this flat distance of its TargetPos as arrived. The structure
    /// and bridge lookups also use it as the pick radius around the clicked point.
    /// </summary>
    public const double ArrivalTolerance = 2.0;
    /// <summary>
    /// Path waypoints closer than this to the unit are skipped in StepUnit, so a unit never has to
    /// land exactly on a grid point.
    /// </summary>
    public const double WaypointTolerance = 2.5;
    /// <summary>
    /// A step that leaves the unit less than this far from LastStuckPos counts as no progress and
    /// adds dt to StuckTime and StuckSeconds.
    /// </summary>
    public const double StuckMoveThreshold = 0.4;
    /// <summary>
    /// When a ground unit's StuckTime passes this many seconds, it drops its path and repaths; the
    /// timer then restarts from the current position.
    /// </summary>
    public const double StuckRepathSeconds = 1.2;
    /// <summary>
    /// Escalation when a unit does not get 0.4 away from its mark: three repaths, and the fourth
    /// expiry triggers a Rescue instead. The fifth rescue cycle calls GiveUp, which takes 20
    /// expiries of more than 1.2 s each, so well over 24 s.
    /// </summary>
    public const int MaxRepathTries = 3;
    public const int MaxRescues = 4;
    /// <summary>
    /// Counts consecutive NoPath or PathLimit answers. The fourth one in a row (count above 3)
    /// calls GiveUp.
    /// </summary>
    public const int MaxNoPath = 3;
    /// <summary>
    /// Limits how many pathfinder requests one MovementTick may issue. A unit over the cap sets
    /// NextRetry to now, so it tries again on the next tick.
    /// </summary>
    public const int MaxNavRequestsPerTick = 16;
    /// <summary>
    /// QueueMove stops enqueuing once a Move order holds this many waypoints, and the own-order
    /// snapshot copies no more than this many per unit.
    /// </summary>
    public const int MaxQueuedWaypoints = 16;
    /// <summary>
    /// Slot spacing passed to Separation.CreateFormation for Move, AttackMove and ReverseMove
    /// selections.
    /// </summary>
    public const double FormationSpacing = 6.0;
    /// <summary>
    /// Scatter sends each unit this far from its current position before sanitizing the point.
    /// </summary>
    public const double ScatterDistance = 12.0;
    /// <summary>
    /// Largest ring, in cells, that TryNearestWalkable searches around an unwalkable cell before
    /// giving up.
    /// </summary>
    public const int SanitizeSearchRadius = 8;
    /// <summary>
    /// Padding added to target query radii so a building whose centre lies beyond weapon range, but
    /// whose edge lies within it, still shows up as a candidate.
    /// </summary>
    public const double MaxBuildingReach = 24.0;
    /// <summary>
    /// With 64 impacts per round, DrainImpacts processes at most 256 impacts per call.
    /// </summary>
    public const int MaxImpactDrainRounds = 4;
    /// <summary>
    /// Caps the pending retaliation list and the length of every list returned by Candidates.
    /// </summary>
    public const int MaxPendingRetaliations = 256;
    /// <summary>
    /// Caps how many orders SnapshotOwnOrders hashes and returns for one owner.
    /// </summary>
    public const int MaxOwnOrderSnapshots = 64;

    private readonly MatchAuthority authority;
    private readonly OccupancyGrid grid;
    private readonly Navigation navigation;
    /// <summary>
    /// Clock read for door waits, retry times, pending retaliation deadlines and the t passed to
    /// StepUnit. GarrisonDoorWaitSeconds is added to it directly, so it is treated as seconds.
    /// </summary>
    private readonly Func<double> now;

    /// <summary>
    /// A SortedDictionary, so MovementTick, the snapshot and the scans visit records in ascending
    /// Id order whatever order they were inserted in.
    /// </summary>
    private readonly SortedDictionary<long, UnitRecord> records = new();
    /// <summary>
    /// Unit deaths reported during CombatTick are parked here and applied in FlushDeaths, so no
    /// record is dropped while combat code still holds it.
    /// </summary>
    private readonly List<EntityKey> pendingDeaths = new();
    /// <summary>
    /// Defense building mapped to the enemy it chose in the current CombatTick. The map is cleared
    /// at the start of each combat tick, and GetTarget reports an entry only while CanAttack still
    /// holds.
    /// </summary>
    private readonly Dictionary<EntityKey, EntityKey> defenseTargets = new();
    private readonly double loadRadius = GameDefinition.Default.LoadRadius;
    /// <summary>
    /// Rebuilt at the start of every movement and combat tick, and replaced outright when the match
    /// stamp changes.
    /// </summary>
    private SpatialIndex spatial;
    private CombatRules? combat;
    private HarvesterRules? harvesters;

    private NeutralRules? neutral;
    private TransportRules? transport;
    private Func<EntityKey, double>? speedMultiplier;
    private Func<EntityKey, bool>? passive;
    /// <summary>
    /// Counts pathfinder requests in the current MovementTick; the count is reset at the start of
    /// each tick.
    /// </summary>
    private int requestsThisTick;
    /// <summary>
    /// True only inside CombatTick's try block. It turns DropOrdersTargeting and ReconcileMissing
    /// into no-ops and makes NotifyDestroyed defer unit drops.
    /// </summary>
    private bool inCombatTick;
    private Func<EntityKey, bool>? immobile;

    private GarrisonRules? garrison;

    public UnitOrderSystem(MatchAuthority authority, OccupancyGrid grid, Navigation navigation, Func<double> now)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.grid = grid ?? throw new ArgumentNullException(nameof(grid));
        this.navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        // Uses the same 16.0 argument that RebuildSpatial uses when the stamp changes, so a later
        // replacement index matches this one.
        spatial = new SpatialIndex(authority.State.Stamp, 16.0);
    }

    /// <summary>
    /// Counts only requests that navigation accepted. Direct-line paths and refused requests are
    /// not counted.
    /// </summary>
    public long NavigationRequestsIssued { get; private set; }

    public long Retaliations { get; private set; }

    /// <summary>
    /// Counts completed results thrown away because the stamp or grid revision had moved on, plus
    /// results whose status was neither Complete, NoPath nor PathLimit.
    /// </summary>
    public long DiscardedNavigationResults { get; private set; }

    /// <summary>
    /// Combat rules are required: Validate refuses every command while they are unbound, and
    /// CombatTick and DrainImpacts do nothing.
    /// </summary>
    public void Bind(CombatRules combatRules, HarvesterRules harvesterRules)
    {
        combat = combatRules ?? throw new ArgumentNullException(nameof(combatRules));
        harvesters = harvesterRules ?? throw new ArgumentNullException(nameof(harvesterRules));
    }

    public void BindRules(NeutralRules neutralRules, TransportRules transportRules, Func<EntityKey, double> speed)
    {
        neutral = neutralRules ?? throw new ArgumentNullException(nameof(neutralRules));
        transport = transportRules ?? throw new ArgumentNullException(nameof(transportRules));
        speedMultiplier = speed ?? throw new ArgumentNullException(nameof(speed));
    }

    /// <summary>
    /// Passing null turns the hook off. IsPassive and IsPassiveSelection then treat every unit as
    /// active.
    /// </summary>
    public void BindPassive(Func<EntityKey, bool>? isPassive) => passive = isPassive;

    public void BindImmobile(Func<EntityKey, bool>? isImmobile) => immobile = isImmobile;

    /// <summary>
    /// An exception from the hook counts as mobile, which is the opposite of IsPassive, where an
    /// exception counts as passive.
    /// </summary>
    private bool IsImmobile(EntityKey key)
    {
        if (immobile is null)
        {
            return false;
        }

        try
        {
            return immobile(key);
        }
        catch
        {
            return false;
        }
    }

    public void BindGarrison(GarrisonRules? rules) => garrison = rules;

    private BridgeRules? bridges;

    public void BindBridges(BridgeRules? rules) => bridges = rules;

    /// <summary>
    /// How long a garrison order keeps waiting at a structure that answers Ruined before the order
    /// is dropped.
    /// </summary>
    public const double GarrisonDoorWaitSeconds = 15.0;

    public bool IsGarrisoned(EntityKey key) =>
        garrison is not null && garrison.IsGarrisoned(key);

    /// <summary>
    /// Incremented whenever IssueFormation computes the reverse flag as true, even for an
    /// attack-move unit that is then given Reverse = false.
    /// </summary>
    public long ReverseOrdersIssued { get; private set; }

    /// <summary>
    /// Reports reversing only while the order still has a TargetPos. Once Arrive clears or replaces
    /// the order, the unit no longer counts as reversing.
    /// </summary>
    public bool IsReversing(EntityKey unit) =>
        records.TryGetValue(unit.Id, out UnitRecord? rec)
        && rec.Key.Equals(unit)
        && rec.Order is not null
        && rec.Order.Reverse
        && rec.Order.TargetPos.HasValue;

    /// <summary>
    /// Forward is (-sin h, -cos h), the same convention StepUnit uses for heading. The unit backs
    /// up when the goal lies within 40 units and at least 120 degrees off forward, which is a
    /// cosine of -0.5 or less. With heading 0, forward is (0, -1): a goal at dz = +10 gives -1 and
    /// reverses, while a goal at dx = +10 gives 0 and does not.
    /// </summary>
    internal static bool ShouldAutoReverse(EntityState entity, WorldPosition goal)
    {
        double dx = goal.X - entity.Position.X;
        double dz = goal.Z - entity.Position.Z;
        double len = Math.Sqrt(dx * dx + dz * dz);
        if (len < 1e-6 || len > 40.0)
        {
            return false;
        }

        double fwdX = -Math.Sin(entity.HeadingRadians);
        double fwdZ = -Math.Cos(entity.HeadingRadians);
        return (fwdX * dx + fwdZ * dz) / len <= -0.5;
    }

    /// <summary>
    /// Drops the records of evicted units, releasing any capture or load intent. Keys with no
    /// matching record are ignored.
    /// </summary>
    public void OnEvicted(IReadOnlyList<EntityKey> units)
    {
        if (units is null)
        {
            return;
        }

        foreach (EntityKey key in units)
        {
            if (records.TryGetValue(key.Id, out UnitRecord? rec) && rec.Key.Equals(key))
            {
                Drop(rec);
            }
        }
    }

    /// <summary>
    /// When no garrison rules are bound, or no structure is found near the point, the whole
    /// selection just moves in formation. The first pass checks whether any unit would repair. A
    /// Ruined answer turns into a garrison order only when no unit in the selection repairs, so
    /// repairers are not blocked by others queueing at the door.
    /// </summary>
    private void IssueStructureOrders(ActorContext actor, IReadOnlyList<EntityKey> selection, WorldPosition point)
    {
        if (garrison is null || !garrison.TryFindStructure(point, ArrivalTolerance, out int structure) ||
            !garrison.TryGetCenter(structure, out WorldPosition center))
        {
            IssueFormation(selection, point, attackMove: false);
            return;
        }

        bool wantsRepair = false;
        foreach (EntityKey key in selection)
        {
            if (State.TryGetEntity(key, out EntityState? candidate) &&
                garrison.CanUse(candidate, structure) == GarrisonResult.Repaired)
            {
                wantsRepair = true;
                break;
            }
        }

        // Units whose answer is neither Repaired, Entered nor a usable Ruined are collected and
        // sent in formation toward the clicked point.
        List<EntityKey> others = new();
        foreach (EntityKey key in selection)
        {
            if (!State.TryGetEntity(key, out EntityState? entity) || entity.HitPoints <= 0)
            {
                continue;
            }

            GarrisonResult decision = garrison.CanUse(entity, structure);
            UnitOrderKind? order =
                decision == GarrisonResult.Repaired ? UnitOrderKind.RepairStructure :
                decision == GarrisonResult.Entered ||
                (decision == GarrisonResult.Ruined && !wantsRepair) ? UnitOrderKind.Garrison : null;
            if (order is null)
            {
                others.Add(key);
                continue;
            }

            // The goal is the structure centre at the unit's own height, sanitized with ground
            // walkability (air false, vehicle left at its default of true).
            WorldPosition goal = Sanitize(
                new WorldPosition(center.X, entity.Position.Y, center.Z), false);
            SetOrder(GetOrCreate(key), new UnitOrder
            {
                Kind = order.Value, Structure = structure, TargetPos = goal,
            });
        }

        if (others.Count > 0)
        {
            IssueFormation(others, point, attackMove: false);
        }
    }

    /// <summary>
    /// Returns true to let StepUnit keep walking toward TargetPos, and false to skip movement this
    /// tick. Arrive clears TargetPos but keeps the order, so the reach check here decides what
    /// happens next.
    /// </summary>
    private bool FollowStructure(UnitRecord rec, EntityState entity)
    {
        UnitOrder order = rec.Order!;
        if (garrison is null || order.Structure < 0 || !garrison.TryGetCenter(order.Structure, out WorldPosition center))
        {
            SetOrder(rec, null);
            return false;
        }

        if (!garrison.InReach(order.Structure, entity.Position))
        {
            // During a door wait the unit may have drifted out of reach after arriving. It is
            // pointed back at the centre for as long as the wait has not expired.
            if (order.TargetPos is null && !double.IsNaN(order.WaitUntil) && now() < order.WaitUntil)
            {
                UpdateDestination(rec, Sanitize(new WorldPosition(center.X, entity.Position.Y, center.Z), false));
                return true;
            }

            // An arrived unit that is out of reach and not waiting has nowhere left to go, so the
            // order ends.
            if (order.TargetPos is null)
            {
                SetOrder(rec, null);
                return false;
            }

            return true;
        }

        GarrisonResult decision =
            order.Kind == UnitOrderKind.RepairStructure
                ? garrison.TryRepair(rec.Key, order.Structure)
                : garrison.TryEnter(rec.Key, order.Structure);
        // Only garrison orders wait at the door. A Ruined answer to a repair order falls through
        // and ends the order.
        if (order.Kind == UnitOrderKind.Garrison && decision == GarrisonResult.Ruined)
        {
            // Wait a bounded time at the door before giving up the garrison order.
            double now = this.now();
            if (double.IsNaN(order.WaitUntil))
            {
                order.WaitUntil = now + GarrisonDoorWaitSeconds;
            }

            // Example: the first Ruined answer at t = 100 sets WaitUntil to 115. Until then the
            // unit stands still and retries entry on each tick; after that the order is cleared
            // below.
            if (now < order.WaitUntil)
            {
                UpdateDestination(rec, null);
                return false;
            }
        }

        // TryRepair or TryEnter may have dropped or replaced this unit's record, so the order is
        // cleared only when the same record instance is still registered.
        if (records.TryGetValue(rec.Key.Id, out UnitRecord? current) && ReferenceEquals(current, rec))
        {
            SetOrder(rec, null);
        }

        return false;
    }

    /// <summary>
    /// Returns false only when bridge rules are missing or there is no destroyed bridge at the
    /// point, so Commit falls back to structure orders. Once a destroyed bridge is found it returns
    /// true, even if every unit ends up in the formation move.
    /// </summary>
    private bool IssueBridgeRepair(IReadOnlyList<EntityKey> selection, WorldPosition point)
    {
        if (bridges is null || !bridges.TryFindBridge(point, ArrivalTolerance, out int bridge) ||
            !bridges.IsDestroyed(bridge))
        {
            return false;
        }

        List<EntityKey> others = new();
        foreach (EntityKey key in selection)
        {
            if (!State.TryGetEntity(key, out EntityState? entity) || entity.HitPoints <= 0)
            {
                continue;
            }

            // A unit that cannot repair this bridge, or has no anchor to walk to, joins the others
            // that move in formation.
            if (bridges.CanRepair(entity, bridge) != BridgeResult.Repaired ||
                !bridges.TryGetNearestAnchor(bridge, entity.Position, out WorldPosition anchor))
            {
                others.Add(key);
                continue;
            }

            SetOrder(GetOrCreate(key), new UnitOrder
            {
                Kind = UnitOrderKind.RepairBridge,
                Structure = bridge,
                TargetPos = Sanitize(anchor, false),
            });
        }

        if (others.Count > 0)
        {
            IssueFormation(others, point, attackMove: false);
        }

        return true;
    }

    /// <summary>
    /// Uses a wider 4.0 pick radius than the repair lookup. Without combat or bridge rules, or when
    /// the bridge is already destroyed, the click acts as a plain move.
    /// </summary>
    private void IssueBridgeAttack(IReadOnlyList<EntityKey> selection, WorldPosition point)
    {
        if (bridges is null || combat is null || !bridges.TryFindBridge(point, tolerance: 4.0, out int bridge) ||
            bridges.IsDestroyed(bridge))
        {
            IssueFormation(selection, point, attackMove: false);
            return;
        }

        List<EntityKey> melee = new();
        foreach (EntityKey key in selection)
        {
            // Units that are dead, missing or unable to fire at structures go into the melee list,
            // which just moves in formation to the point.
            if (!State.TryGetEntity(key, out EntityState? entity) || entity.HitPoints <= 0 ||
                !combat.CanFireAtStructure(Stamp, key))
            {
                melee.Add(key);
                continue;
            }

            WorldPosition goal;
            // Air units aim at the bridge's aim point with air sanitizing; ground units walk to
            // the nearest anchor with ground sanitizing.
            if (IsAir(entity) && bridges.TryGetAimPoint(bridge, entity.Position, out WorldPosition aim))
            {
                goal = Sanitize(aim, true);
            }
            else if (bridges.TryGetNearestAnchor(bridge, entity.Position, out WorldPosition anchor))
            {
                goal = Sanitize(anchor, false);
            }
            else
            {
                melee.Add(key);
                continue;
            }

            SetOrder(GetOrCreate(key), new UnitOrder
            {
                Kind = UnitOrderKind.AttackStructure,
                Structure = bridge,
                TargetPos = goal,
            });
        }

        if (melee.Count > 0)
        {
            IssueFormation(melee, point, attackMove: false);
        }
    }

    /// <summary>
    /// The effective range is shrunk to 98 % with a floor of 1.0, and the deck distance gets a 1.5
    /// margin. Example: Range 10 gives 9.8, so the unit counts as in range once the deck is 8.3 or
    /// closer. Only FollowBridge calls this, after checking that bridges is set.
    /// </summary>
    private bool InStructureRange(EntityState entity, int index)
    {
        if (!FactionCatalog.TryUnitFor(State, entity.Owner, entity.DefinitionId, out UnitDefinition? definition))
        {
            return false;
        }

        return bridges!.DistanceToDeck(index, entity.Position) + 1.5 <= Math.Max(1.0, definition.Range * 0.98);
    }

    /// <summary>
    /// For attack orders it stops movement once in range, so UnitCombat can fire, and otherwise
    /// keeps steering to a fresh aim point. For repair orders it walks until InRepairReach. Both
    /// branches end the order when the bridge's destroyed state no longer matches the order.
    /// </summary>
    private bool FollowBridge(UnitRecord rec, EntityState entity)
    {
        UnitOrder order = rec.Order!;
        if (bridges is null || order.Structure < 0)
        {
            SetOrder(rec, null);
            return false;
        }

        if (order.Kind == UnitOrderKind.AttackStructure)
        {
            if (bridges.IsDestroyed(order.Structure))
            {
                SetOrder(rec, null);
                return false;
            }

            if (InStructureRange(entity, order.Structure))
            {
                UpdateDestination(rec, null);
                return false;
            }

            // Arrive has cleared TargetPos without the unit being in range, so a new aim point is
            // taken from the unit's current position.
            if (order.TargetPos is null)
            {
                if (!bridges.TryGetAimPoint(order.Structure, entity.Position, out WorldPosition fresh))
                {
                    SetOrder(rec, null);
                    return false;
                }

                WorldPosition goal = Sanitize(fresh, IsAir(entity));
                // Stopping exactly one tick from range must read as arrival, not as a request for a
                // sub-granularity path.
                if (Flat(goal, entity.Position) < 1.0)
                {
                    SetOrder(rec, null);
                    return false;
                }

                UpdateDestination(rec, goal);
            }

            return true;
        }

        // A repair order ends as soon as the bridge is no longer destroyed, for example after
        // another unit repaired it.
        if (!bridges.IsDestroyed(order.Structure))
        {
            SetOrder(rec, null);
            return false;
        }

        if (bridges.InRepairReach(order.Structure, entity.Position))
        {
            // The repair result is not checked; the order ends either way once the unit is in
            // reach.
            bridges.TryRepair(rec.Key, order.Structure);
            if (records.TryGetValue(rec.Key.Id, out UnitRecord? current) && ReferenceEquals(current, rec))
            {
                SetOrder(rec, null);
            }

            return false;
        }

        // The unit reached its anchor but is not in repair reach, so the order is given up rather
        // than retried.
        if (order.TargetPos is null)
        {
            SetOrder(rec, null);
            return false;
        }

        return true;
    }

    /// <summary>
    /// An exception from the hook counts as passive, so the unit gets no order and does not fire.
    /// </summary>
    private bool IsPassive(EntityKey key)
    {
        if (passive is null)
        {
            return false;
        }

        try
        {
            return passive(key);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Creates a record if none exists. A record with a non-Aggressive stance survives idle ticks,
    /// because MovementTick drops only idle Aggressive records.
    /// </summary>
    public bool SetHostStance(EntityKey unit, UnitStance stance)
    {
        if (unit.Kind != EntityKind.Unit || !State.TryGetEntity(unit, out EntityState? entity) || entity.HitPoints <= 0)
        {
            return false;
        }

        GetOrCreate(unit).Stance = stance;
        return true;
    }

    /// <summary>
    /// Returns 0 without looking during CombatTick. Otherwise every order whose Target is the
    /// removed key is replaced. Attack orders that carry a ResumePos become AttackMove toward it;
    /// all others, including Capture and Load, are cleared so their intents are released.
    /// </summary>
    public int DropOrdersTargeting(EntityKey removed)
    {
        if (inCombatTick)
        {
            return 0;
        }

        List<UnitRecord>? affected = null;
        foreach (UnitRecord rec in records.Values)
        {
            if (rec.Order?.Target is { } target && target.Equals(removed))
            {
                (affected ??= new List<UnitRecord>()).Add(rec);
            }
        }

        if (affected is null)
        {
            return 0;
        }

        foreach (UnitRecord rec in affected)
        {
            WorldPosition? resume = rec.Order!.Kind == UnitOrderKind.Attack ? rec.Order.ResumePos : null;
            SetOrder(rec, resume.HasValue
                ? new UnitOrder { Kind = UnitOrderKind.AttackMove, TargetPos = resume }
                : null);
        }

        return affected.Count;
    }

    /// <summary>
    /// Counts records, including idle ones that only keep a non-default stance.
    /// </summary>
    public int OrderCount => records.Count;

    private MatchStamp Stamp => authority.State.Stamp;

    private MatchState State => authority.State;

    /// <summary>
    /// Buildings answer with the enemy chosen in the last CombatTick, but only while it is still
    /// attackable. Units answer only for an Attack order whose record matches the full key.
    /// </summary>
    public EntityKey? GetTarget(EntityKey unit)
    {
        if (!State.TryGetEntity(unit, out EntityState? selfDefenseEntity) || selfDefenseEntity.HitPoints <= 0)
        {
            return null;
        }

        if (unit.Kind == EntityKind.Building)
        {
            return defenseTargets.TryGetValue(unit, out EntityKey hinted) &&
                   combat is not null && combat.CanAttack(Stamp, unit, hinted)
                ? hinted
                : null;
        }

        if (unit.Kind != EntityKind.Unit ||
            !records.TryGetValue(unit.Id, out UnitRecord? rec) ||
            !rec.Key.Equals(unit) ||
            rec.Order is not { Kind: UnitOrderKind.Attack } order)
        {
            return null;
        }

        return order.Target;
    }

    public bool HasMoveTarget(EntityKey unit)
    {
        return records.TryGetValue(unit.Id, out UnitRecord? rec) &&
               rec.Key.Equals(unit) &&
               rec.Order?.TargetPos is not null;
    }

    /// <summary>Snapshot cache: one bounded deterministic pass per ordered-unit mutation.</summary>
    private ReadOnlyCollection<OwnOrderSnapshot> ownOrdersCache =
        new(Array.Empty<OwnOrderSnapshot>());

    /// <summary>Sentinel owner (player 0 is never a real roster entry).</summary>
    private long ownOrdersOwner;

    /// <summary>Signature of the owned orders the cache was built from.</summary>
    private long ownOrdersSignature;

    /// <summary>
    /// Shared empty result for owner 0 or a match that is not running. It leaves the cache fields
    /// untouched.
    /// </summary>
    private static readonly ReadOnlyCollection<OwnOrderSnapshot> NoOwnOrders =
        new(Array.Empty<OwnOrderSnapshot>());

    // Render snapshot of the caller's own visible orders.
    public ReadOnlyCollection<OwnOrderSnapshot> SnapshotOwnOrders(long owner)
    {
        if (owner == 0 || State.Phase != MatchPhase.Running)
        {
            return NoOwnOrders;
        }

        // Cheap pass first: hash the visible orders and reuse the cached collection when nothing
        // relevant changed.
        long signature = -3750763034362895579L;
        // The probe stops after the same 64-order cap that the build pass uses, so one owner's
        // hash never grows with the record count.
        int capped = 0;
        foreach (UnitRecord probe in records.Values)
        {
            if (capped >= MaxOwnOrderSnapshots)
            {
                break;
            }

            if (!OwnOrderVisible(probe, owner, out _))
            {
                continue;
            }

            UnitOrder probeOrder = probe.Order!;
            capped++;
            // Positions are hashed at quarter-unit resolution. X 10.1 maps to 40 and X 10.2 to 41,
            // while moves smaller than about 0.125 may leave the signature unchanged.
            signature = Mix(signature, probe.Key.Id);
            signature = Mix(signature, (long)probeOrder.Kind);
            signature = Mix(signature, probeOrder.TargetPos);
            signature = Mix(signature, probeOrder.ResumePos);
            signature = Mix(signature, probeOrder.Target is { } probeTarget ? probeTarget.Id : -1);
            signature = Mix(signature, probeOrder.Structure);
            signature = Mix(signature, probeOrder.Waypoints.Count);
            foreach (WorldPosition waypoint in probeOrder.Waypoints)
            {
                signature = Mix(signature, waypoint);
            }
        }

        // Mixing in the count separates lists that hash the same but differ in length.
        signature = Mix(signature, capped);
        // The cache is reused only for the same owner and signature; a different owner always
        // triggers a rebuild.
        if (ownOrdersCache is not null && ownOrdersOwner == owner && ownOrdersSignature == signature)
        {
            return ownOrdersCache;
        }

        List<OwnOrderSnapshot> result = new(capped);
        List<WorldPosition> queued = new(MaxQueuedWaypoints);
        foreach (UnitRecord rec in records.Values)
        {
            if (result.Count >= MaxOwnOrderSnapshots)
            {
                break;
            }

            if (!OwnOrderVisible(rec, owner, out EntityState? entity))
            {
                continue;
            }

            UnitOrder order = rec.Order!;
            queued.Clear();
            // At most MaxQueuedWaypoints waypoints per unit go into the marker.
            foreach (WorldPosition waypoint in order.Waypoints)
            {
                if (queued.Count >= MaxQueuedWaypoints)
                {
                    break;
                }

                queued.Add(waypoint);
            }

            WorldPosition? destination = order.TargetPos;
            EntityKey? target = null;
            WorldPosition? resolvedAim = null;
            OrderMarkerKind kind;
            // Maps order kinds to markers. An Attack that carries a ResumePos came from an
            // attack-move or a retaliation during one, so it is shown as an attack-move toward the
            // resume point. Kinds with no case are skipped without adding a marker.
            switch (order.Kind)
            {
                case UnitOrderKind.Move:
                    kind = OrderMarkerKind.Move;
                    break;
                case UnitOrderKind.AttackMove:
                    kind = OrderMarkerKind.AttackMove;
                    // Falls back to SharedGoal when TargetPos has been cleared but SharedGoal has
                    // not.
                    destination = order.TargetPos ?? order.SharedGoal;
                    break;
                case UnitOrderKind.Attack:
                    kind = order.ResumePos.HasValue ? OrderMarkerKind.AttackMove : OrderMarkerKind.Attack;
                    target = order.Target;
                    destination = order.ResumePos ?? order.TargetPos;
                    break;
                case UnitOrderKind.Capture:
                    kind = OrderMarkerKind.Capture;
                    target = order.Target;
                    break;
                case UnitOrderKind.Garrison:
                    kind = OrderMarkerKind.Structure;
                    if (garrison is not null && garrison.TryGetCenter(order.Structure, out WorldPosition garrisonAim))
                    {
                        resolvedAim = garrisonAim;
                    }

                    break;
                case UnitOrderKind.RepairStructure:
                    kind = OrderMarkerKind.Repair;
                    if (garrison is not null && garrison.TryGetCenter(order.Structure, out WorldPosition repairAim))
                    {
                        resolvedAim = repairAim;
                    }

                    break;
                case UnitOrderKind.AttackStructure:
                case UnitOrderKind.RepairBridge:
                    kind = order.Kind == UnitOrderKind.AttackStructure ? OrderMarkerKind.AttackStructure : OrderMarkerKind.Repair;
                    // The bridge aim point depends on where the unit stands, so it is taken from
                    // the unit's current position.
                    if (bridges is not null &&
                        State.TryGetEntity(rec.Key, out EntityState? bridged) &&
                        bridges.TryGetAimPoint(order.Structure, bridged.Position, out WorldPosition bridgeAim))
                    {
                        resolvedAim = bridgeAim;
                    }

                    break;
                default:
                    continue;
            }

            result.Add(new OwnOrderSnapshot(
                rec.Key,
                kind,
                destination,
                target,
                resolvedAim,
                queued));
        }

        ownOrdersCache = result.AsReadOnly();
        ownOrdersOwner = owner;
        ownOrdersSignature = signature;
        return ownOrdersCache;
    }

    /// <summary>
    /// One xor-then-multiply step. Each call folds one value into the running signature, so order
    /// matters.
    /// </summary>
    private static long Mix(long hash, long value) => (hash ^ value) * 1099511628211L;

    private static long Mix(long hash, WorldPosition? position)
    {
        // A missing position mixes a fixed marker instead of coordinates, so null and a real point
        // usually hash differently.
        if (position is not WorldPosition point)
        {
            return Mix(hash, -7L);
        }

        return Mix(Mix(hash, (long)Math.Round(point.X * 4.0)), (long)Math.Round(point.Z * 4.0));
    }

    /// <summary>
    /// Hides harvest-driven moves, load approaches and automatic attacks that have no resume point,
    /// because these come from the unit's own logic rather than a player order. The entity out
    /// value is meaningful only when the method returns true.
    /// </summary>
    private bool OwnOrderVisible(UnitRecord rec, long owner, out EntityState entity)
    {
        entity = null!;
        UnitOrder? order = rec.Order;
        if (order is null ||
            order.Kind == UnitOrderKind.HarvestAuto ||
            order.Kind == UnitOrderKind.Load)
        {
            return false;
        }

        if (order.Kind == UnitOrderKind.Attack &&
            order.Automatic &&
            !order.ResumePos.HasValue)
        {
            return false;
        }

        return State.TryGetEntity(rec.Key, out entity!) &&
               entity.HitPoints > 0 && entity.Owner == owner && owner != 0;
    }

    /// <summary>
    /// Issues HarvestAuto orders for harvester logic. A request for the same grid cell as the
    /// current HarvestAuto target is ignored, so repeated calls do not reset the path that is
    /// already in progress.
    /// </summary>
    public void RequestMove(EntityKey unit, WorldPosition target)
    {
        if (!State.TryGetEntity(unit, out EntityState? entity) || entity.HitPoints <= 0)
        {
            return;
        }

        UnitRecord rec = GetOrCreate(unit);
        WorldPosition sanitized = Sanitize(target, IsAir(entity), IsGroundVehicle(entity));
        if (rec.Order?.Kind == UnitOrderKind.HarvestAuto &&
            rec.Order.TargetPos.HasValue &&
            SameCell(rec.Order.TargetPos.Value, sanitized))
        {
            return;
        }

        SetOrder(rec, new UnitOrder
        {
            Kind = UnitOrderKind.HarvestAuto,
            TargetPos = sanitized,
        });
    }

    public void Stop(EntityKey unit)
    {
        if (records.TryGetValue(unit.Id, out UnitRecord? rec) && rec.Key.Equals(unit))
        {
            SetOrder(rec, null);
        }
    }

    /// <summary>
    /// Reports 0 for units without a matching record. GiveUp raises the value to at least 3 even
    /// after clearing the order.
    /// </summary>
    public double StuckSeconds(EntityKey unit)
    {
        if (!records.TryGetValue(unit.Id, out UnitRecord? rec) || !rec.Key.Equals(unit))
        {
            return 0;
        }

        return rec.StuckSeconds;
    }

    public bool? IsReachable(WorldPosition from, WorldPosition to)
    {
        return null;
    }

    /// <summary>
    /// Checks that the execution belongs to this match's state object, that the match is running
    /// and that combat rules are bound, then accepts only the listed command kinds.
    /// </summary>
    public SafeRefusal Validate(CommandExecution execution)
    {
        if (execution is null || execution.Request is null || execution.Actor is null)
        {
            return SafeRefusal.MissingPrerequisites;
        }

        if (!ReferenceEquals(execution.State, State) ||
            State.Phase != MatchPhase.Running ||
            combat is null)
        {
            return SafeRefusal.MissingPrerequisites;
        }

        return execution.Request.Kind switch
        {
            CommandKind.Move
                or CommandKind.AttackMove
                or CommandKind.AttackTarget
                or CommandKind.Stop
                or CommandKind.Scatter
                or CommandKind.QueueMove
                or CommandKind.SetStance => SafeRefusal.None,
            CommandKind.ReverseMove
                or CommandKind.EnterStructure
                or CommandKind.ExitStructure
                or CommandKind.AttackStructure => SafeRefusal.None,
            _ => SafeRefusal.MissingPrerequisites
        };
    }

    /// <summary>
    /// Relies on Validate having accepted the execution, because Request, Actor and Payload are
    /// used without null checks here.
    /// </summary>
    public void Commit(CommandExecution execution)
    {
        CommandRequest request = execution.Request;
        CommandPayload payload = request.Payload;

        // ExitStructure is handled before passive and garrisoned units are filtered out, because
        // garrisoned units are exactly the ones that exit. A passive unit anywhere in the
        // selection blocks the whole exit.
        if (request.Kind == CommandKind.ExitStructure)
        {
            if (garrison is not null && !IsPassiveSelection(execution.OwnedSelection))
            {
                garrison.ExitSelection(execution.Actor.Owner, execution.OwnedSelection);
            }

            return;
        }

        // Passive and garrisoned units are removed from the selection before any order is written.
        IReadOnlyList<EntityKey> selection = ActiveSelection(execution.OwnedSelection);
        switch (request.Kind)
        {
            case CommandKind.ReverseMove:
                // Reverse is forced for every unit whose definition can reverse, regardless of
                // where the goal lies.
                IssueFormation(selection, payload.Position, attackMove: false, forceReverse: true);
                break;
            case CommandKind.EnterStructure:
                // Bridge repair takes priority. Only when no destroyed bridge is near the point
                // does the click become a garrison or repair-structure order.
                if (!IssueBridgeRepair(selection, payload.Position))
                {
                    IssueStructureOrders(execution.Actor, selection, payload.Position);
                }

                break;
            case CommandKind.AttackStructure:
                IssueBridgeAttack(selection, payload.Position);
                break;
            case CommandKind.Stop:
                foreach (EntityKey key in selection)
                {
                    if (records.TryGetValue(key.Id, out UnitRecord? rec))
                    {
                        SetOrder(rec, null);
                    }
                }

                break;
            case CommandKind.SetStance:
                foreach (EntityKey key in selection)
                {
                    GetOrCreate(key).Stance = payload.Stance;
                }

                break;
            // Auto-reverse is considered only for plain Move, where ShouldAutoReverse decides per
            // unit from its heading.
            case CommandKind.Move:
            case CommandKind.AttackMove:
                IssueFormation(selection, payload.Position, request.Kind == CommandKind.AttackMove,
                    autoReverse: request.Kind == CommandKind.Move);
                break;
            case CommandKind.QueueMove:
                foreach (EntityKey key in selection)
                {
                    if (!State.TryGetEntity(key, out EntityState? entity))
                    {
                        continue;
                    }

                    WorldPosition sanitized = Sanitize(payload.Position, IsAir(entity), IsGroundVehicle(entity));
                    UnitRecord rec = GetOrCreate(key);
                    // A unit that already has a Move with a target gets the point appended, and
                    // anything beyond the cap is dropped without error. Any other unit starts a
                    // new Move toward the point.
                    if (rec.Order is { Kind: UnitOrderKind.Move } && rec.Order.TargetPos.HasValue)
                    {
                        if (rec.Order.Waypoints.Count < MaxQueuedWaypoints)
                        {
                            rec.Order.Waypoints.Enqueue(sanitized);
                        }

                        continue;
                    }

                    if (IsHarvester(entity) && harvesters is not null)
                    {
                        harvesters.NotifyManualMove(key, sanitized);
                    }

                    SetOrder(rec, new UnitOrder
                    {
                        Kind = UnitOrderKind.Move,
                        TargetPos = sanitized,
                    });
                }

                break;
            case CommandKind.Scatter:
                foreach (EntityKey key in selection)
                {
                    if (!State.TryGetEntity(key, out EntityState? entity))
                    {
                        continue;
                    }

                    // The direction depends only on the Id, stepping by 137.5 degrees per Id. Id 1
                    // goes at 137.5 degrees and Id 2 at 275 degrees, so repeating a scatter sends
                    // a unit the same way again.
                    double angle = ((key.Id % 360) * 137.5) * Math.PI / 180.0;
                    WorldPosition picked = new(
                        entity.Position.X + Math.Cos(angle) * ScatterDistance,
                        entity.Position.Y,
                        entity.Position.Z + Math.Sin(angle) * ScatterDistance);
                    WorldPosition sanitized = Sanitize(picked, IsAir(entity), IsGroundVehicle(entity));
                    if (IsHarvester(entity) && harvesters is not null)
                    {
                        harvesters.NotifyManualMove(key, sanitized);
                    }

                    SetOrder(GetOrCreate(key), new UnitOrder
                    {
                        Kind = UnitOrderKind.Move,
                        TargetPos = sanitized,
                    });
                }

                break;
            case CommandKind.AttackTarget:
                foreach (EntityKey key in selection)
                {
                    // Engineers capture neutral buildings instead of attacking them.
                    if (neutral is not null &&
                        payload.Target.Kind == EntityKind.Building &&
                        State.TryGetEntity(key, out EntityState? engineer) &&
                        engineer.DefinitionId == "Engineer")
                    {
                        if (!neutral.TryBeginCapture(
                                execution.Actor, Stamp, key, payload.Target) ||
                            !State.TryGetEntity(payload.Target, out EntityState? neutralTarget))
                        {
                            continue;
                        }

                        SetOrder(GetOrCreate(key), new UnitOrder
                        {
                            Kind = UnitOrderKind.Capture,
                            Target = payload.Target,
                            TargetPos = Sanitize(neutralTarget.Position, false),
                        });
                        continue;
                    }

                    // The attack TargetPos is sanitized with vehicle walkability for every ground
                    // unit, whatever the unit type.
                    if (combat!.ValidateTargetForActor(
                            execution.Actor, Stamp, key, payload.Target) &&
                        State.TryGetEntity(payload.Target, out EntityState? target) &&
                        State.TryGetEntity(key, out EntityState? self))
                    {
                        SetOrder(GetOrCreate(key), new UnitOrder
                        {
                            Kind = UnitOrderKind.Attack,
                            Target = payload.Target,
                            TargetPos = Sanitize(target.Position, IsAir(self), vehicle: true),
                        });
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Used only for ExitStructure: one passive unit makes this true, and the whole exit is
    /// skipped.
    /// </summary>
    private bool IsPassiveSelection(IReadOnlyList<EntityKey> selection)
    {
        if (passive is null || selection is null)
        {
            return false;
        }

        foreach (EntityKey key in selection)
        {
            if (IsPassive(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies lazily and returns the original list when nothing is filtered. Example: for [A, B, C]
    /// with B passive, the copy starts at i = 1 as [A], skips B and then adds C, giving [A, C].
    /// </summary>
    private IReadOnlyList<EntityKey> ActiveSelection(IReadOnlyList<EntityKey> selection)
    {
        if ((passive is null && garrison is null) || selection is null)
        {
            return selection;
        }

        List<EntityKey>? active = null;
        for (int i = 0; i < selection.Count; i++)
        {
            if (!IsPassive(selection[i]) && !IsGarrisoned(selection[i]))
            {
                active?.Add(selection[i]);
                continue;
            }

            if (active is null)
            {
                active = new List<EntityKey>(selection.Count);
                for (int prior = 0; prior < i; prior++)
                {
                    active.Add(selection[prior]);
                }
            }
        }

        return active ?? selection;
    }

    private void IssueFormation(
        IReadOnlyList<EntityKey> selection,
        WorldPosition center,
        bool attackMove,
        bool forceReverse = false,
        bool autoReverse = false)
    {
        if (selection is null || selection.Count == 0)
        {
            return;
        }

        IReadOnlyList<FormationSlot> slots;
        try
        {
            // A selection that Separation rejects with an ArgumentException gets no orders at all.
            slots = Separation.CreateFormation(selection, center, FormationSpacing);
        }
        catch (ArgumentException)
        {
            return;
        }

        // The clicked centre, sanitized for ground vehicles, becomes the SharedGoal of every
        // ground unit and is passed to navigation with each path request. Air units get none.
        WorldPosition center0 = Sanitize(center, false);
        foreach (FormationSlot slot in slots)
        {
            if (!State.TryGetEntity(slot.Key, out EntityState? entity) || entity.HitPoints <= 0)
            {
                continue;
            }

            bool air = IsAir(entity);
            WorldPosition goal = Sanitize(slot.Goal, air, IsGroundVehicle(entity));
            UnitRecord rec = GetOrCreate(slot.Key);
            bool rear = (forceReverse || autoReverse) &&
                        UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition? reverseCapable) &&
                        GameplayConfig.CanReverse(reverseCapable) &&
                        (forceReverse || ShouldAutoReverse(entity, goal));
            if (rear)
            {
                ReverseOrdersIssued++;
            }

            // Harvesters always get a plain Move, even under attack-move, and harvester logic is
            // told about the manual destination.
            if (IsHarvester(entity))
            {
                if (harvesters is not null)
                {
                    harvesters.NotifyManualMove(slot.Key, goal);
                }

                SetOrder(rec, new UnitOrder
                {
                    Kind = UnitOrderKind.Move,
                    TargetPos = goal,
                    SharedGoal = air ? null : center0,
                    Reverse = rear,
                });
            }
            else
            {
                // Units without positive Damage and AttackRate get a plain Move under attack-move
                // too. Reverse applies only when the resulting kind is Move.
                bool armed = UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition? def) &&
                             def.Damage > 0 && def.AttackRate > 0;
                UnitOrderKind kind =
                    attackMove && armed ? UnitOrderKind.AttackMove : UnitOrderKind.Move;
                SetOrder(rec, new UnitOrder
                {
                    Kind = kind,
                    TargetPos = goal,
                    SharedGoal = air ? null : center0,
                    Reverse = rear && kind == UnitOrderKind.Move,
                });
            }
        }
    }

    /// <summary>
    /// A spawn without a rally point leaves the unit idle and creates no record.
    /// </summary>
    public void OnSpawned(EntityKey unit, WorldPosition? rally)
    {
        if (rally is not WorldPosition destination ||
            !State.TryGetEntity(unit, out EntityState? entity))
        {
            return;
        }

        WorldPosition sanitized = Sanitize(destination, IsAir(entity), IsGroundVehicle(entity));
        SetOrder(GetOrCreate(unit), new UnitOrder
        {
            Kind = UnitOrderKind.Move,
            TargetPos = sanitized,
        });
    }

    public void IssueLoadApproach(EntityKey unit, EntityKey transportKey)
    {
        if (transport is null ||
            !State.TryGetEntity(unit, out EntityState? infantry) || infantry.HitPoints <= 0 ||
            !State.TryGetEntity(transportKey, out EntityState? incoming) || incoming.HitPoints <= 0)
        {
            return;
        }

        // The order may only approach the transport that actually holds its grant.
        if (!transport.TryGetLoadTarget(unit, out EntityKey reserved) || !reserved.Equals(transportKey))
        {
            return;
        }

        UnitRecord rec = GetOrCreate(unit);
        // A repeat call for the same transport keeps the current order and its path untouched.
        if (rec.Order is { Kind: UnitOrderKind.Load, Target: { } current } && current.Equals(transportKey))
        {
            return;
        }

        SetOrder(rec, new UnitOrder
        {
            Kind = UnitOrderKind.Load,
            Target = transportKey,
            TargetPos = Sanitize(incoming.Position, false),
        });
    }

    /// <summary>
    /// Capture orders whose engineer is not in the active set are cleared. Because the order is
    /// cleared through SetOrder, CancelCapture also runs for each of them.
    /// </summary>
    public void SyncCaptures(HashSet<EntityKey> activeEngineers)
    {
        if (activeEngineers is null)
        {
            return;
        }

        List<UnitRecord>? stale = null;
        foreach (UnitRecord rec in records.Values)
        {
            if (rec.Order?.Kind == UnitOrderKind.Capture && !activeEngineers.Contains(rec.Key))
            {
                (stale ??= new List<UnitRecord>()).Add(rec);
            }
        }

        if (stale is null)
        {
            return;
        }

        foreach (UnitRecord rec in stale)
        {
            SetOrder(rec, null);
        }
    }

    /// <summary>
    /// Returns 0 without looking during CombatTick. Otherwise it drops each record whose entity is
    /// gone from the state and reports each key to the callback after the drop.
    /// </summary>
    public int ReconcileMissing(Action<EntityKey>? onRemoved)
    {
        if (inCombatTick)
        {
            return 0;
        }

        List<UnitRecord>? missing = null;
        foreach (UnitRecord rec in records.Values)
        {
            if (!State.TryGetEntity(rec.Key, out _))
            {
                (missing ??= new List<UnitRecord>()).Add(rec);
            }
        }

        if (missing is null)
        {
            return 0;
        }

        foreach (UnitRecord rec in missing)
        {
            Drop(rec);
            onRemoved?.Invoke(rec.Key);
        }

        return missing.Count;
    }

    /// <summary>
    /// Replaces a record left by a different entity with the same Id. A new record starts its stuck
    /// tracking at the entity's current position, so the first step is not mistaken for a jump.
    /// </summary>
    private UnitRecord GetOrCreate(EntityKey key)
    {
        if (!records.TryGetValue(key.Id, out UnitRecord? rec) || !rec.Key.Equals(key))
        {
            rec = new UnitRecord { Key = key };
            if (State.TryGetEntity(key, out EntityState? entity))
            {
                rec.LastStuckPos = entity.Position;
            }

            records[key.Id] = rec;
        }

        return rec;
    }

    private void ResetNavigation(UnitRecord rec)
    {
        // Cancels any outstanding request and takes its result, so navigation keeps nothing for
        // this unit. RequestId 0 means no request, and PathRevision -1 never matches the grid,
        // which forces a new path.
        if (rec.Pending || rec.RequestId != 0)
        {
            navigation.Cancel(rec.RequestId);
            navigation.TryTakeResult(rec.RequestId, out _);
        }

        rec.Pending = false;
        rec.RequestId = 0;
        rec.Path = null;
        rec.PathIndex = 0;
        rec.PathRevision = -1;
        rec.NextRetry = 0;
        rec.NoPathCount = 0;
    }

    /// <summary>
    /// Clears stuck timers and counters and moves the stuck mark to the unit's current position.
    /// </summary>
    private void ResetStuck(UnitRecord rec)
    {
        rec.StuckTime = 0;
        rec.RepathTries = 0;
        rec.RescueCount = 0;
        rec.StuckSeconds = 0;
        if (State.TryGetEntity(rec.Key, out EntityState? entity))
        {
            rec.LastStuckPos = entity.Position;
        }
    }

    /// <summary>
    /// Every order change resets path and stuck state before the new order is stored. CancelIntent
    /// then compares the old and new kinds to release reservations.
    /// </summary>
    private void SetOrder(UnitRecord rec, UnitOrder? order)
    {
        UnitOrder? previous = rec.Order;
        ResetNavigation(rec);
        ResetStuck(rec);
        rec.Order = order;
        if (previous is not null)
        {
            CancelIntent(rec.Key, previous, order);
        }
    }

    private void CancelIntent(EntityKey key, UnitOrder previous, UnitOrder? next)
    {
        // A capture or load reservation is released only when the next order is not of the same
        // kind. A Capture replaced by another Capture keeps its reservation.
        if (previous.Kind == UnitOrderKind.Capture &&
            (next is null || next.Kind != UnitOrderKind.Capture))
        {
            neutral?.CancelCapture(key);
        }

        if (previous.Kind == UnitOrderKind.Load &&
            (next is null || next.Kind != UnitOrderKind.Load))
        {
            transport?.CancelLoad(key);
        }
    }

    /// <summary>
    /// Changes the goal while keeping the order. A new goal in the same grid cell as the old one
    /// keeps the current path. Passing null stops movement but leaves the order in place.
    /// </summary>
    private void UpdateDestination(UnitRecord rec, WorldPosition? target)
    {
        if (rec.Order is null)
        {
            return;
        }

        if (target is null)
        {
            if (rec.Order.TargetPos.HasValue)
            {
                ResetNavigation(rec);
                rec.Order.TargetPos = null;
            }

            return;
        }

        if (rec.Order.TargetPos.HasValue && SameCell(rec.Order.TargetPos.Value, target.Value))
        {
            return;
        }

        ResetNavigation(rec);
        rec.Order.TargetPos = target;
    }

    /// <summary>
    /// Releases the navigation request and any capture or load intent before removing the record;
    /// nothing else refers to the record afterwards.
    /// </summary>
    private void Drop(UnitRecord rec)
    {
        ResetNavigation(rec);
        if (rec.Order is not null)
        {
            CancelIntent(rec.Key, rec.Order, null);
        }

        records.Remove(rec.Key.Id);
    }

    public void NotifyDestroyed(EntityKey key)
    {
        // A destroyed key is never a valid defense answer, with or without an order.
        defenseTargets.Remove(key);

        // Only unit records are dropped; other kinds only lose any defense hint.
        if (key.Kind != EntityKind.Unit)
        {
            return;
        }

        if (inCombatTick)
        {
            // Deaths beyond 16384 are not queued. MovementTick still drops records whose entity is
            // missing or dead.
            if (pendingDeaths.Count < 16384)
            {
                pendingDeaths.Add(key);
            }

            return;
        }

        if (records.TryGetValue(key.Id, out UnitRecord? rec) && rec.Key.Equals(key))
        {
            Drop(rec);
        }
    }

    /// <summary>
    /// Runs from CombatTick's finally block; keys whose record was already replaced by another
    /// entity are skipped.
    /// </summary>
    private void FlushDeaths()
    {
        foreach (EntityKey key in pendingDeaths)
        {
            if (records.TryGetValue(key.Id, out UnitRecord? rec) && rec.Key.Equals(key))
            {
                Drop(rec);
            }
        }

        pendingDeaths.Clear();
    }

    /// <summary>
    /// Empties every collection and the spatial index. Navigation is not told to cancel outstanding
    /// requests.
    /// </summary>
    public void Clear()
    {
        foreach (UnitRecord rec in records.Values)
        {
            rec.Pending = false;
            rec.Path = null;
        }

        records.Clear();
        defenseTargets.Clear();
        pendingDeaths.Clear();
        pendingRetaliations.Clear();
        spatial.Clear();
    }

    private static bool IsAir(EntityState entity)
    {
        // IsAir is compared with true, so a missing value counts as ground.
        return UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition? def) && def.IsAir == true;
    }

    private static bool IsHarvester(EntityState entity)
    {
        return UnitDefinitions.TryGet(entity.DefinitionId, out UnitDefinition? def) && def.IsHarvester;
    }

    /// <summary>
    /// Compares grid cells. When either point lies off the grid, it falls back to exact equality.
    /// </summary>
    private bool SameCell(WorldPosition a, WorldPosition b)
    {
        if (!grid.WorldToCell(a.X, a.Z, out int ax, out int az) ||
            !grid.WorldToCell(b.X, b.Z, out int bx, out int bz))
        {
            return a.Equals(b);
        }

        return ax == bx && az == bz;
    }

    /// <summary>
    /// Horizontal distance only; Y is ignored everywhere this is used.
    /// </summary>
    private static double Flat(WorldPosition a, WorldPosition b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Keeps a coordinate one unit inside the map. With max 256, -5 becomes 1 and 300 becomes 255;
    /// a map narrower than 2 always yields 1.
    /// </summary>
    private double Clamp(double v, double max) => Math.Max(1, Math.Min(max - 1, v));

    /// <summary>
    /// Air points are only clamped. A ground point stays put when its cell is walkable for the
    /// given vehicle flag and not on a blocked bridge deck. Otherwise it moves to the nearest
    /// walkable cell within 8 rings, keeping the requested Y. If nothing is found, the clamped
    /// point is returned unchanged.
    /// </summary>
    public WorldPosition Sanitize(WorldPosition p, bool air, bool vehicle = true)
    {
        WorldPosition clamped = new(Clamp(p.X, grid.MapWidth), p.Y, Clamp(p.Z, grid.MapHeight));
        if (air)
        {
            return clamped;
        }

        if (!grid.WorldToCell(clamped.X, clamped.Z, out int cx, out int cz))
        {
            return clamped;
        }

        if (grid.IsWalkableFor(cx, cz, vehicle) && !DeckBlocked(clamped))
        {
            return clamped;
        }

        if (TryNearestWalkable(cx, cz, clamped, out WorldPosition found, vehicle))
        {
            return new WorldPosition(found.X, p.Y, found.Z);
        }

        return clamped;
    }

    private bool DeckBlocked(WorldPosition p) => bridges is not null && bridges.IsDeckBlocked(p);

    /// <summary>
    /// Searches outward one square ring at a time and returns the closest walkable cell of the
    /// first ring that has any, so a closer cell in an outer ring never wins. Ties keep the first
    /// cell scanned (by z, then x) because the comparison is strict.
    /// </summary>
    private bool TryNearestWalkable(
        int cx,
        int cz,
        WorldPosition reference,
        out WorldPosition found,
        bool surfaceTransport = false)
    {
        found = reference;
        for (int radius = 1; radius <= SanitizeSearchRadius; radius++)
        {
            bool any = false;
            double best = double.MaxValue;
            for (int dz = -radius; dz <= radius; dz++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Ring only: inner cells were already checked at smaller radii.
                    if (Math.Abs(dx) != radius && Math.Abs(dz) != radius)
                    {
                        continue;
                    }

                    int nx = cx + dx, nz = cz + dz;
                    if (!grid.IsWalkableFor(nx, nz, surfaceTransport) ||
                        !grid.CellToWorld(nx, nz, out WorldPosition world) ||
                        DeckBlocked(world))
                    {
                        continue;
                    }

                    double d = Flat(world, reference);
                    if (d < best)
                    {
                        best = d;
                        found = world;
                        any = true;
                    }
                }
            }

            if (any)
            {
                return true;
            }
        }

        return false;
    }

    public void MovementTick(double dt)
    {
        // Returns without work for a non-finite or non-positive dt, a match that is not running,
        // or an invalid grid.
        if (!CoreLimits.Finite(dt) || dt <= 0 || State.Phase != MatchPhase.Running || !grid.IsValid)
        {
            return;
        }

        requestsThisTick = 0;
        double t = now();
        RebuildSpatial();

        // Iterates over a copy of the keys because Drop and SetOrder may remove records during the
        // loop.
        foreach (long id in new List<long>(records.Keys))
        {
            if (!records.TryGetValue(id, out UnitRecord? rec))
            {
                continue;
            }

            if (!State.TryGetEntity(rec.Key, out EntityState? entity) || entity.HitPoints <= 0)
            {
                Drop(rec);
                continue;
            }

            if (rec.Order is not null && (IsPassive(rec.Key) || IsGarrisoned(rec.Key) || IsImmobile(rec.Key)))
            {
                // A passive, garrisoned or immobile unit never keeps an order that would move it.
                SetOrder(rec, null);
                continue;
            }

            if (rec.Order is null)
            {
                // An idle record with the default stance carries nothing. Combat treats a missing
                // record as Aggressive, so dropping it changes no behaviour.
                if (rec.Stance == UnitStance.Aggressive)
                {
                    Drop(rec);
                }

                continue;
            }

            // Each Follow handler returns false when StepUnit should be skipped this tick, either
            // because the unit stands in place or because the order ended.
            if (rec.Order.Kind == UnitOrderKind.Load && !FollowLoad(rec, entity))
            {
                continue;
            }

            if (rec.Order.Kind == UnitOrderKind.Capture && !FollowCapture(rec, entity))
            {
                continue;
            }

            if ((rec.Order.Kind == UnitOrderKind.Garrison || rec.Order.Kind == UnitOrderKind.RepairStructure) &&
                !FollowStructure(rec, entity))
            {
                continue;
            }

            if ((rec.Order.Kind == UnitOrderKind.AttackStructure || rec.Order.Kind == UnitOrderKind.RepairBridge) &&
                !FollowBridge(rec, entity))
            {
                continue;
            }

            // A handler may have cleared the order while still returning true.
            if (rec.Order is null)
            {
                continue;
            }

            // With no destination the unit is standing, for example in range of its target, so its
            // reported stuck time is reset.
            if (!rec.Order.TargetPos.HasValue)
            {
                rec.StuckSeconds = 0;
                continue;
            }

            // The definition is looked up per owner faction; a unit with no definition loses its
            // record.
            if (!FactionCatalog.TryUnitFor(State, entity.Owner, entity.DefinitionId, out UnitDefinition? def))
            {
                Drop(rec);
                continue;
            }

            StepUnit(rec, entity, def, dt, t);
        }

        // Separation pass: units with no move target, apart from passive, garrisoned, immobile or
        // actively harvesting ones, drift apart. Example with dt 0.1 and an offset of length 0.5:
        // the step is min(0.35, 0.7) times 0.5, which is 0.175.
        foreach (EntityState unit in State.SnapshotEntities())
        {
            if (unit.Key.Kind != EntityKind.Unit || unit.HitPoints <= 0)
            {
                continue;
            }

            if (IsPassive(unit.Key) ||
                IsGarrisoned(unit.Key) ||
                IsImmobile(unit.Key))
            {
                continue;
            }

            if (HasMoveTarget(unit.Key))
            {
                continue;
            }

            if (!UnitDefinitions.TryGet(unit.DefinitionId, out UnitDefinition? unitDefinition))
            {
                continue;
            }

            if (!unitDefinition.IsHarvester ||
                harvesters is null ||
                !harvesters.TryGetSnapshot(unit.Key, out HarvesterSnapshot snapshot) ||
                !snapshot.IsHarvesting)
            {
                WorldPosition offset = SeparationOffset(unit, unitDefinition);
                double offsetLength = Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
                if (offsetLength <= 0.05)
                {
                    continue;
                }

                const double separationSpeed = 3.5;
                double step = Math.Min(separationSpeed * dt, 0.7) * Math.Min(1.0, offsetLength);
                WorldPosition offsetGoal = new(
                    unit.Position.X + (offset.X / offsetLength) * step,
                    unit.Position.Y,
                    unit.Position.Z + (offset.Z / offsetLength) * step);
                bool offsetAir = unitDefinition.IsAir == true;
                // The drift is applied only when the straight segment is traversable, and the
                // spatial index follows only when the authority accepts the move.
                if (Navigation.CanTraverse(grid, Stamp, unit.Position, offsetGoal,
                        offsetAir ? 0.0 : GroundHullRadius, offsetAir, out _,
                        isVehicle: IsGroundVehicle(unitDefinition)))
                {
                    if (authority.TryUpdateEntity(
                            unit.Key,
                            unit.Owner,
                            offsetGoal,
                            unit.HeadingRadians,
                            unit.HitPoints,
                            unit.ResourceAmount))
                    {
                        spatial.Update(Stamp, new SpatialBody(unit.Key, offsetGoal, offsetAir));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The neighbour radius is 9 for air, 5 for infantry and 7.5 otherwise. When more than 1024
    /// bodies are nearby, the query is truncated and no offset is returned rather than a partial
    /// one.
    /// </summary>
    private WorldPosition SeparationOffset(EntityState entity, UnitDefinition def)
    {
        const int separationCandidateCap = 1024;
        double soloRadius = def.IsAir == true ? 9.0 : def.Category == UnitCategory.Infantry ? 5.0 : 7.5;
        SpatialQuery nearby = spatial.Query(entity.Position, soloRadius, separationCandidateCap);
        if (nearby.Truncated)
        {
            return new WorldPosition(0.0, 0.0, 0.0);
        }

        // Crushers treat crushable enemy units differently.
        Func<SpatialBody, bool>? crush = null;
        if (HazardConfig.IsCrusher(def.Id) && State.TryGetPlayer(entity.Owner, out RosterEntry? crushTeam))
        {
            int team = crushTeam.Team;
            // Marks bodies that are crushable and owned by a player on a different, positive team.
            crush = other =>
                State.TryGetEntity(other.Key, out EntityState? state) &&
                UnitDefinitions.TryGet(state.DefinitionId, out UnitDefinition? victim) &&
                HazardConfig.IsCrushable(victim) &&
                State.TryGetPlayer(state.Owner, out RosterEntry? victimTeam) &&
                victimTeam.Team != team &&
                victimTeam.Team > 0;
        }

        return Separation.Calculate(
            new SpatialBody(entity.Key, entity.Position, def.IsAir == true),
            nearby,
            soloRadius,
            1.0,
            crush);
    }

    /// <summary>
    /// The order ends when the reservation no longer names this transport or the transport is gone.
    /// Within max(1, loadRadius - 1) the unit stops, and otherwise it follows the transport's
    /// current position. With loadRadius 3 it stops within 2.
    /// </summary>
    private bool FollowLoad(UnitRecord rec, EntityState entity)
    {
        UnitOrder order = rec.Order!;
        if (transport is null ||
            !order.Target.HasValue ||
            !transport.TryGetLoadTarget(rec.Key, out EntityKey target) ||
            !target.Equals(order.Target.Value) ||
            !State.TryGetEntity(target, out EntityState? incoming) ||
            incoming.HitPoints <= 0)
        {
            SetOrder(rec, null);
            return false;
        }

        if (Flat(entity.Position, incoming.Position) <= Math.Max(1.0, loadRadius - 1.0))
        {
            UpdateDestination(rec, null);
        }
        else
        {
            UpdateDestination(rec, Sanitize(incoming.Position, false));
        }

        return true;
    }

    /// <summary>
    /// Reach is 10 plus half the building's larger footprint side. For a 3 by 2 footprint and
    /// GridSize 4 that is 10 + 6 = 16, so the engineer stops within 15.5. A new goal is set only
    /// when none exists, so a moving target is not chased on every tick.
    /// </summary>
    private bool FollowCapture(UnitRecord rec, EntityState entity)
    {
        UnitOrder order = rec.Order!;
        if (!order.Target.HasValue ||
            !State.TryGetEntity(order.Target.Value, out EntityState? target) ||
            target.HitPoints <= 0)
        {
            SetOrder(rec, null);
            return false;
        }

        double captureReach = 10.0 + Reach(target);
        if (Flat(entity.Position, target.Position) <= captureReach - 0.5)
        {
            UpdateDestination(rec, null);
        }
        else if (!order.TargetPos.HasValue)
        {
            UpdateDestination(
                rec,
                Sanitize(target.Position, false));
        }

        return true;
    }

    /// <summary>
    /// Returns 1.0 when no hook is bound or the hook throws.
    /// </summary>
    private double SpeedMultiplier(EntityKey key)
    {
        if (speedMultiplier is null)
        {
            return 1.0;
        }

        double raw;
        try
        {
            raw = speedMultiplier(key);
        }
        catch
        {
            return 1.0;
        }

        // Non-finite values and values outside [1, 8] are ignored.
        return CoreLimits.Finite(raw) && raw >= 1.0 && raw <= 8.0 ? raw : 1.0;
    }

    /// <summary>
    /// While true, air units keep their orders but do not move.
    /// </summary>
    public bool AirGrounded { get; set; }

    private void StepUnit(UnitRecord rec, EntityState entity, UnitDefinition def, double dt, double t)
    {
        bool air = def.IsAir == true;
        if (air && AirGrounded)
        {
            return;
        }

        WorldPosition target = rec.Order!.TargetPos!.Value;
        WorldPosition pos = entity.Position;

        // Arrival is checked before any path work, so a unit already within tolerance never
        // requests a path.
        if (Navigation.HasArrived(pos, target, ArrivalTolerance))
        {
            Arrive(rec, entity, target, air);
            return;
        }

        // Only ground units path. Air units fly straight at TargetPos.
        if (!air)
        {
            if (rec.Pending)
            {
                PollNavigation(rec, t);
            }

            // Polling may have called GiveUp, which clears the order or its destination.
            if (rec.Order is null || rec.Order.TargetPos is null)
            {
                return;
            }

            if (rec.Pending)
            {
                return;
            }

            // A path built for an older grid revision is discarded and requested again once
            // NextRetry allows.
            if (rec.Path is null || rec.PathRevision != grid.Revision)
            {
                if (rec.Path is not null)
                {
                    rec.Path = null;
                    rec.PathRevision = -1;
                }

                if (t >= rec.NextRetry)
                {
                    RequestPath(rec, entity, target, t);
                }

                // A ground unit without a path waits rather than moving in a straight line.
                if (rec.Path is null)
                {
                    return;
                }
            }
        }

        WorldPosition steer = target;
        if (rec.Path is not null)
        {
            while (rec.PathIndex < rec.Path.Length && Flat(rec.Path[rec.PathIndex], pos) < WaypointTolerance)
            {
                rec.PathIndex++;
            }

            if (rec.PathIndex < rec.Path.Length)
            {
                steer = rec.Path[rec.PathIndex];
            }
        }

        // Reversing ground units move at 60 % speed.
        bool rear = rec.Order.Reverse && !air;
        double step = def.Speed * SpeedMultiplier(entity.Key) * dt * (rear ? 0.6 : 1.0);
        double dx = steer.X - pos.X;
        double dz = steer.Z - pos.Z;
        double len = Math.Sqrt(dx * dx + dz * dz);

        const double epsilon = 1e-9;
        const double respectGranularity = 4.0;
        // Farther than 4 units from the steer point, the separation push is blended in at weight
        // 0.6 and the direction is rescaled to the original length. Nearer than that, the unit
        // heads straight for the waypoint so neighbours cannot hold it off.
        if (len > respectGranularity)
        {
            WorldPosition respect = SeparationOffset(entity, def);
            double sx = dx / len + respect.X * 0.6;
            double sz = dz / len + respect.Z * 0.6;
            double sn = Math.Sqrt(sx * sx + sz * sz);
            if (sn > epsilon)
            {
                dx = sx / sn * len;
                dz = sz / sn * len;
                steer = new WorldPosition(pos.X + dx, pos.Y, pos.Z + dz);
            }
        }

        WorldPosition next = pos;
        MatchStamp stamp = Stamp;
        if (len > epsilon)
        {
            next = StepToward(stamp, pos, steer, dx, dz, len, step, air,
                surfaceTransport: IsGroundVehicle(def), largerAxisFirst: false);
        }

        // Forward heading is atan2(-dx, -dz), matching the forward vector in ShouldAutoReverse. A
        // reversing unit faces away from its motion.
        double desired = len > epsilon
            ? rear ? Math.Atan2(dx, dz) : Math.Atan2(-dx, -dz)
            : entity.HeadingRadians;

        if (!next.Equals(pos))
        {
            CommitStep(stamp, entity, next, desired, air);
        }

        // Progress is measured against LastStuckPos rather than the last frame, so slow jitter in
        // place still accumulates stuck time.
        if (Flat(next, rec.LastStuckPos) < StuckMoveThreshold)
        {
            rec.StuckTime += dt;
            rec.StuckSeconds += dt;
        }
        else
        {
            rec.StuckTime = 0;
            rec.StuckSeconds = 0;
            rec.LastStuckPos = next;
            rec.RescueCount = 0;
        }

        // Air units never enter repath or rescue escalation.
        if (!air && rec.StuckTime > StuckRepathSeconds)
        {
            rec.StuckTime = 0;
            rec.LastStuckPos = next;
            rec.RepathTries++;
            if (rec.RepathTries <= MaxRepathTries)
            {
                // Keeps NoPathCount, so stuck repaths do not erase the pathfinder failure count.
                ResetNavigationKeepOrder(rec);
            }
            else
            {
                rec.RepathTries = 0;
                rec.RescueCount++;
                if (rec.RescueCount <= MaxRescues)
                {
                    Rescue(rec, entity);
                    ResetNavigationKeepOrder(rec);
                }
                else
                {
                    rec.RescueCount = 0;
                    GiveUp(rec);
                }
            }
        }
    }

    /// <summary>
    /// Tries a full advance first. When that is blocked, it slides along one axis by the same
    /// fraction of the move. Example: step 0.5, len 10, dx 6, dz 8 give a fraction of 0.05, so the
    /// X slide is 0.3 and the Z slide is 0.4. X is tried first unless largerAxisFirst is set and Z
    /// dominates.
    /// </summary>
    private WorldPosition StepToward(
        MatchStamp stamp,
        WorldPosition pos,
        WorldPosition steer,
        double dx,
        double dz,
        double len,
        double step,
        bool air,
        bool surfaceTransport,
        bool largerAxisFirst)
    {
        double radius = air ? 0.0 : GroundHullRadius;
        if (Navigation.TryAdvance(
                grid, stamp, pos, new WorldPosition(steer.X, pos.Y, steer.Z), step, radius, air, out WorldPosition advanced,
                isVehicle: surfaceTransport))
        {
            return advanced;
        }

        double fraction = Math.Min(1.0, step / len);
        WorldPosition alongX = new(pos.X + dx * fraction, pos.Y, pos.Z);
        WorldPosition alongZ = new(pos.X, pos.Y, pos.Z + dz * fraction);

        WorldPosition first = alongX;
        WorldPosition second = alongZ;
        if (largerAxisFirst && Math.Abs(dz) > Math.Abs(dx))
        {
            first = alongZ;
            second = alongX;
        }

        if (Navigation.CanTraverse(grid, stamp, pos, first, radius, air, out _, isVehicle: surfaceTransport))
        {
            return first;
        }

        if (Navigation.CanTraverse(grid, stamp, pos, second, radius, air, out _, isVehicle: surfaceTransport))
        {
            return second;
        }

        return pos;
    }

    /// <summary>
    /// The spatial index is updated only after the authority accepts the new position, so the two
    /// stay in step.
    /// </summary>
    private bool CommitStep(
        MatchStamp stamp,
        EntityState entity,
        WorldPosition next,
        double heading,
        bool air)
    {
        if (!authority.TryUpdateEntity(
                entity.Key,
                entity.Owner,
                next,
                heading,
                entity.HitPoints,
                entity.ResourceAmount))
        {
            return false;
        }

        spatial.Update(stamp, new SpatialBody(entity.Key, next, air));
        return true;
    }

    /// <summary>
    /// Moves an entity one step along the given direction without issuing an order.
    /// When <paramref name="segmentClear"/> is supplied it decides whether a segment is free;
    /// otherwise the grid stepper is used. Returns true only when the position changed.
    /// </summary>
    internal bool TryStepGround(
        EntityState entity,
        UnitDefinition def,
        double dirX,
        double dirZ,
        double distance,
        double headingRadians,
        out WorldPosition next,
        Func<WorldPosition, WorldPosition, bool>? segmentClear = null)
    {
        // next starts at the current position, so every early return reports no movement.
        next = entity?.Position ?? default;
        if (entity is null || def is null || !grid.IsValid || State.Phase != MatchPhase.Running)
        {
            return false;
        }

        if (!CoreLimits.Finite(dirX) || !CoreLimits.Finite(dirZ) || !CoreLimits.Finite(distance) ||
            distance < 0.0 || !CoreLimits.Finite(headingRadians))
        {
            return false;
        }

        bool air = def.IsAir == true;
        MatchStamp stamp = Stamp;
        WorldPosition pos = entity.Position;
        double length = Math.Sqrt(dirX * dirX + dirZ * dirZ);
        // Both the direction and the distance must be above 1e-9; otherwise only a heading change
        // can be committed.
        if (length > 1e-9 && distance > 1e-9)
        {
            WorldPosition steer = new(pos.X + (dirX / length) * distance, pos.Y, pos.Z + (dirZ / length) * distance);
            double step = distance;
            next = segmentClear is null
                ? StepToward(
                    stamp,
                    pos,
                    steer,
                    (dirX / length) * step,
                    (dirZ / length) * step,
                    step,
                    step,
                    air,
                    surfaceTransport: IsGroundVehicle(def),
                    largerAxisFirst: true)
                : StepTowardFine(pos, (dirX / length) * step, (dirZ / length) * step, segmentClear);
        }

        bool movedGround = !next.Equals(pos);
        // A heading-only change is still committed. If the authority refuses, next reverts to the
        // old position and false is returned.
        if (movedGround || headingRadians != entity.HeadingRadians)
        {
            if (!CommitStep(stamp, entity, next, headingRadians, air))
            {
                next = pos;
                return false;
            }
        }

        return movedGround;
    }

    /// <summary>
    /// Full step if the caller's predicate clears it, otherwise the larger axis first, then the
    /// other axis, otherwise no movement.
    /// </summary>
    private static WorldPosition StepTowardFine(
        WorldPosition pos,
        double dx,
        double dz,
        Func<WorldPosition, WorldPosition, bool> clear)
    {
        WorldPosition direct = new WorldPosition(pos.X + dx, pos.Y, pos.Z + dz);
        if (Clear(clear, pos, direct))
        {
            return direct;
        }

        WorldPosition xAxis = new WorldPosition(pos.X + dx, pos.Y, pos.Z);
        WorldPosition zAxis = new WorldPosition(pos.X, pos.Y, pos.Z + dz);

        // Larger axis first.
        WorldPosition first = Math.Abs(dz) > Math.Abs(dx) ? zAxis : xAxis;
        WorldPosition second = Math.Abs(dz) > Math.Abs(dx) ? xAxis : zAxis;

        if (Clear(clear, pos, first))
        {
            return first;
        }

        if (Clear(clear, pos, second))
        {
            return second;
        }

        return pos;
    }

    private static bool Clear(Func<WorldPosition, WorldPosition, bool> clear, WorldPosition from, WorldPosition to)
    {
        // A zero-length move counts as blocked. A pure X or Z step therefore yields no movement on
        // the zero axis, and an exception from the predicate also counts as blocked.
        if (from.Equals(to))
        {
            return false;
        }

        try
        {
            return clear(from, to);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Hosting query surface for authoritative host rules; null when unavailable.</summary>
    internal SpatialQuery? QueryUnits(WorldPosition center, double radius)
    {
        // Returns null when the index was built for a different match stamp or the centre or
        // radius is unusable.
        if (!spatial.Stamp.Equals(Stamp) || !center.IsFinite || !CoreLimits.Finite(radius) || radius <= 0)
        {
            return null;
        }

        try
        {
            return spatial.Query(center, radius);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves a ground unit standing on an unwalkable cell to the nearest walkable cell.
    /// Physical state only.
    /// </summary>
    internal bool NudgeToWalkable(EntityKey key)
    {
        if (!grid.IsValid ||
            !State.TryGetEntity(key, out EntityState? entity) ||
            entity.HitPoints <= 0 ||
            IsAir(entity))
        {
            return false;
        }

        if (!grid.WorldToCell(entity.Position.X, entity.Position.Z, out int cx, out int cz))
        {
            return false;
        }

        bool surfaceTransport = IsGroundVehicle(entity);
        // A unit already on a walkable cell is left alone and false is returned.
        if (grid.IsWalkableFor(cx, cz, surfaceTransport))
        {
            return false;
        }

        if (!TryNearestWalkable(cx, cz, entity.Position, out WorldPosition nearest, surfaceTransport))
        {
            return false;
        }

        // Y is held; only X and Z move.
        WorldPosition moved = new WorldPosition(nearest.X, entity.Position.Y, nearest.Z);
        if (!authority.TryUpdateEntity(
                entity.Key,
                entity.Owner,
                moved,
                entity.HeadingRadians,
                entity.HitPoints,
                entity.ResourceAmount))
        {
            return false;
        }

        try
        {
            spatial.Update(Stamp, new SpatialBody(entity.Key, moved, false));
        }
        catch (ArgumentException)
        {
            // Body-cap overflow: the physical move stands; spatial resyncs next rebuild.
        }

        return true;
    }

    internal double SpeedMultiplierFor(EntityKey key) => SpeedMultiplier(key);

    /// <summary>
    /// Clears navigation state but restores NoPathCount afterwards.
    /// </summary>
    private void ResetNavigationKeepOrder(UnitRecord rec)
    {
        int noPath = rec.NoPathCount;
        ResetNavigation(rec);
        rec.NoPathCount = noPath;
    }

    private static bool IsGroundVehicle(UnitDefinition? def)
    {
        return def is not null && def.Category == UnitCategory.Vehicle && def.IsAir != true;
    }

    /// <summary>
    /// Only units can be ground vehicles; a key of another kind returns false.
    /// </summary>
    private static bool IsGroundVehicle(EntityState? e)
    {
        return e is not null &&
               e.Key.Kind == EntityKind.Unit &&
               UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition? def) &&
               IsGroundVehicle(def);
    }

    /// <summary>
    /// A unit on a walkable cell is snapped to that cell's centre; otherwise it is moved to the
    /// nearest walkable cell. The spatial index is not updated here; the next rebuild picks up the
    /// new position.
    /// </summary>
    private void Rescue(UnitRecord rec, EntityState entity)
    {
        if (!State.TryGetEntity(rec.Key, out EntityState? current))
        {
            return;
        }

        if (!grid.WorldToCell(current.Position.X, current.Position.Z, out int cx, out int cz))
        {
            return;
        }

        bool surfaceTransport = IsGroundVehicle(current);
        if (grid.IsWalkableFor(cx, cz, surfaceTransport) &&
            grid.CellToWorld(cx, cz, out WorldPosition center))
        {
            authority.TryUpdateEntity(
                current.Key,
                current.Owner,
                new WorldPosition(center.X, current.Position.Y, center.Z),
                current.HeadingRadians,
                current.HitPoints,
                current.ResourceAmount);
            return;
        }

        if (TryNearestWalkable(cx, cz, current.Position, out WorldPosition found, surfaceTransport))
        {
            authority.TryUpdateEntity(
                current.Key,
                current.Owner,
                new WorldPosition(found.X, current.Position.Y, found.Z),
                current.HeadingRadians,
                current.HitPoints,
                current.ResourceAmount);
        }
    }

    private void GiveUp(UnitRecord rec)
    {
        // Takes StuckSeconds first because SetOrder below resets it.
        double stuck = rec.StuckSeconds;
        if (rec.Order is null)
        {
            return;
        }

        // Attack, Load and Capture keep their order and only lose the destination, so combat or
        // their Follow handler can set a new one. Other kinds end.
        if (rec.Order.Kind == UnitOrderKind.Attack ||
            rec.Order.Kind == UnitOrderKind.Load ||
            rec.Order.Kind == UnitOrderKind.Capture)
        {
            ResetNavigation(rec);
            rec.Order.TargetPos = null;
        }
        else
        {
            SetOrder(rec, null);
        }

        // Floors the reported stuck time at 3 s so callers of StuckSeconds see the failure even
        // though the order was reset.
        rec.StuckSeconds = Math.Max(stuck, 3.0);
    }

    private void RequestPath(UnitRecord rec, EntityState entity, WorldPosition target, double t)
    {
        // Over the tick cap the retry is set to now, so the unit tries again on the next tick.
        if (requestsThisTick >= MaxNavRequestsPerTick)
        {
            rec.NextRetry = t;
            return;
        }

        WorldPosition current = entity.Position;
        bool surfaceTransport = IsGroundVehicle(entity);
        // A unit standing on an unwalkable cell is rescued first, and pathing starts from its
        // refreshed position.
        if (grid.WorldToCell(current.X, current.Z, out int cx, out int cz) &&
            !grid.IsWalkableFor(cx, cz, surfaceTransport))
        {
            Rescue(rec, entity);
            if (!State.TryGetEntity(rec.Key, out EntityState? refreshed))
            {
                return;
            }

            current = refreshed.Position;
        }

        // A clear straight line becomes a one-point path without calling the pathfinder or
        // counting against the cap.
        if (Navigation.CanTraverse(grid, Stamp, current, target, GroundHullRadius, false, out _,
                isVehicle: surfaceTransport))
        {
            rec.Path = new[] { target };
            rec.PathIndex = 0;
            rec.PathRevision = grid.Revision;
            rec.Pending = false;
            rec.NoPathCount = 0;
            return;
        }

        WorldPosition? shared = rec.Order!.SharedGoal;
        // The shared goal is dropped when it is the same cell as this unit's own target.
        if (shared is not null && SameCell(shared.Value, target))
        {
            shared = null;
        }

        // The cap counter rises even when navigation refuses the request; a refusal retries after
        // 0.2 s.
        requestsThisTick++;
        if (navigation.TryRequest(
                Stamp,
                current,
                target,
                GroundHullRadius,
                false,
                out long id,
                shared,
                surfaceTransport))
        {
            rec.RequestId = id;
            rec.Pending = true;
            NavigationRequestsIssued++;
        }
        else
        {
            rec.NextRetry = t + 0.2;
        }
    }

    private void PollNavigation(UnitRecord rec, double t)
    {
        // While the request is pending, nothing changes and StepUnit keeps the unit waiting.
        if (navigation.GetStatus(rec.RequestId) == NavigationStatus.Pending)
        {
            return;
        }

        long id = rec.RequestId;
        rec.Pending = false;
        rec.RequestId = 0;
        if (!navigation.TryTakeResult(id, out NavigationResult? result))
        {
            rec.NextRetry = t;
            return;
        }

        if (result.Status == NavigationStatus.Complete)
        {
            // A result computed for another stamp or grid revision is discarded and requested
            // again at once.
            if (!result.Stamp.Equals(Stamp) || result.OccupancyRevision != grid.Revision)
            {
                DiscardedNavigationResults++;
                rec.NextRetry = t;
                return;
            }

            // Copies the waypoints into an array the record owns.
            WorldPosition[] waypoints = new WorldPosition[result.Waypoints.Count];
            for (int i = 0; i < waypoints.Length; i++)
            {
                waypoints[i] = result.Waypoints[i];
            }

            rec.Path = waypoints;
            rec.PathIndex = 0;
            rec.PathRevision = result.OccupancyRevision;
            rec.NoPathCount = 0;
        }
        else if (result.Status == NavigationStatus.NoPath || result.Status == NavigationStatus.PathLimit)
        {
            // No-path and path-limit answers back off for 1 s. The fourth consecutive failure
            // (count above MaxNoPath = 3) gives up the order's destination.
            rec.NoPathCount++;
            rec.NextRetry = t + 1.0;
            if (rec.NoPathCount > MaxNoPath)
            {
                GiveUp(rec);
            }
        }
        else
        {
            DiscardedNavigationResults++;
            rec.NextRetry = t;
        }
    }

    /// <summary>
    /// Snaps the unit onto the exact target when that short move is traversable; a refused update
    /// leaves it where it is. Pursuit and structure orders keep the order with TargetPos cleared,
    /// so their handlers decide the next step. A Move with queued waypoints starts on the next one,
    /// and any other kind ends.
    /// </summary>
    private void Arrive(UnitRecord rec, EntityState entity, WorldPosition target, bool air)
    {
        WorldPosition pos = entity.Position;
        if (!pos.Equals(target))
        {
            if (Navigation.CanTraverse(grid, Stamp, pos, new WorldPosition(target.X, pos.Y, target.Z),
                    air ? 0.0 : GroundHullRadius, air, out _, isVehicle: !air && IsGroundVehicle(entity)))
            {
                authority.TryUpdateEntity(
                    entity.Key,
                    entity.Owner,
                    new WorldPosition(target.X, pos.Y, target.Z),
                    entity.HeadingRadians,
                    entity.HitPoints,
                    entity.ResourceAmount);
            }
        }

        UnitOrder order = rec.Order!;
        switch (order.Kind)
        {
            case UnitOrderKind.Attack:
            case UnitOrderKind.Load:
            case UnitOrderKind.Capture:
            case UnitOrderKind.Garrison:
            case UnitOrderKind.RepairStructure:
            case UnitOrderKind.AttackStructure:
            case UnitOrderKind.RepairBridge:
                ResetNavigation(rec);
                order.TargetPos = null;
                break;
            case UnitOrderKind.AttackMove:
                ResetNavigation(rec);
                order.TargetPos = null;
                // SharedGoal is cleared with the target so the own-order marker stops showing the
                // old destination.
                order.SharedGoal = null;
                break;
            case UnitOrderKind.Move:
                if (order.Waypoints.Count > 0)
                {
                    WorldPosition next = order.Waypoints.Dequeue();
                    ResetNavigation(rec);
                    ResetStuck(rec);
                    order.TargetPos = next;
                    order.SharedGoal = null;
                }
                else
                {
                    SetOrder(rec, null);
                }

                break;
            default:
                SetOrder(rec, null);
                break;
        }
    }

    /// <summary>
    /// Example: rounds that drain 64, 64 and then 10 impacts stop after the third; no more than 4
    /// rounds run.
    /// </summary>
    public void DrainImpacts()
    {
        if (combat is null)
        {
            return;
        }

        // A full batch may leave more impacts; drain again up to the round limit.
        const int impactsPerRound = 64;
        for (int round = 0; round < MaxImpactDrainRounds; round++)
        {
            if (combat.Impacts.Drain(impactsPerRound) < impactsPerRound)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Resources and dead entities are left out, and only units can be air bodies. Entities refused
    /// by the index's body cap are skipped and stay invisible to queries until the next rebuild.
    /// </summary>
    private void RebuildSpatial()
    {
        MatchStamp stamp = Stamp;
        if (!spatial.Stamp.Equals(stamp))
        {
            spatial = new SpatialIndex(stamp, 16.0);
        }

        spatial.Clear();
        foreach (EntityState entity in State.SnapshotEntities())
        {
            if (entity.Key.Kind == EntityKind.Resource || entity.HitPoints <= 0)
            {
                continue;
            }

            bool air = entity.Key.Kind == EntityKind.Unit && IsAir(entity);
            try
            {
                spatial.Update(stamp, new SpatialBody(entity.Key, entity.Position, air));
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// Owner 0, unknown players and non-participants all map to team 0, so Candidates treats them
    /// as one team and they never become each other's candidates.
    /// </summary>
    private int TeamOf(long owner)
    {
        if (owner == 0 || !State.TryGetPlayer(owner, out RosterEntry? player) || !player.Participating)
        {
            return 0;
        }

        return player.Team;
    }

    /// <summary>
    /// Returns living enemies near the entity, sorted by flat distance with ties broken by
    /// canonical key order and cut to 256 entries. A radius the index rejects yields an empty list.
    /// </summary>
    private List<EntityKey> Candidates(EntityState self, double radius)
    {
        List<(double Distance, EntityKey Key)> scored = new();
        int ownTeam = TeamOf(self.Owner);
        SpatialQuery nearby;
        try
        {
            nearby = spatial.Query(self.Position, radius);
        }
        catch (ArgumentOutOfRangeException)
        {
            return new List<EntityKey>();
        }

        foreach (SpatialBody body in nearby.Candidates)
        {
            if (body.Key.Equals(self.Key) ||
                !State.TryGetEntity(body.Key, out EntityState? other) ||
                other.HitPoints <= 0 ||
                TeamOf(other.Owner) == ownTeam)
            {
                continue;
            }

            scored.Add((Flat(self.Position, other.Position), body.Key));
        }

        scored.Sort((a, b) =>
        {
            int distance = a.Distance.CompareTo(b.Distance);
            return distance != 0 ? distance : CompareKeys(a.Key, b.Key);
        });
        List<EntityKey> bounded = new(Math.Min(scored.Count, MaxPendingRetaliations));
        for (int i = 0; i < scored.Count && bounded.Count < MaxPendingRetaliations; i++)
        {
            bounded.Add(scored[i].Key);
        }

        return bounded;
    }

    /// <summary>Canonical key order: match UID, kind, entity id.</summary>
    private static int CompareKeys(EntityKey left, EntityKey right)
    {
        // Compares with ordinal string order, so the result does not depend on culture.
        int byUid = string.CompareOrdinal(left.MatchUid, right.MatchUid);
        if (byUid != 0)
        {
            return byUid;
        }

        int byKind = left.Kind.CompareTo(right.Kind);
        return byKind != 0 ? byKind : left.Id.CompareTo(right.Id);
    }

    /// <summary>
    /// Half the larger footprint side in world units. Units and unknown buildings have a reach of
    /// 0.
    /// </summary>
    private double Reach(EntityState target)
    {
        return target.Key.Kind == EntityKind.Building &&
               BuildingDefinitions.TryGet(target.DefinitionId, out BuildingDefinition? def)
            ? Math.Max(def.FootprintX, def.FootprintZ) * grid.GridSize * 0.5
            : 0.0;
    }

    /// <summary>
    /// HitPointsAtFire is kept so that retaliation happens only if the victim actually lost hit
    /// points by the time the impacts land.
    /// </summary>
    private struct PendingRetaliation
    {
        public EntityKey Victim;
        public EntityKey Attacker;
        public double HitPointsAtFire;
        public double Deadline;
    }

    private readonly List<PendingRetaliation> pendingRetaliations = new();

    public void CombatTick(IReadOnlyList<BuildingSnapshot>? buildings)
    {
        if (combat is null || State.Phase != MatchPhase.Running)
        {
            return;
        }

        // The stamp is read once so that every fire call in this tick uses the same stamp.
        MatchStamp stamp = Stamp;

        inCombatTick = true;
        try
        {
            // Impacts are drained first, and any deaths they cause are queued until the finally
            // block. The phase is checked again after draining and inside each loop, because the
            // match can end partway through the tick.
            DrainImpacts();
            if (State.Phase != MatchPhase.Running)
            {
                return;
            }

            ProcessPendingRetaliations();
            RebuildSpatial();
            // Defense hints are rebuilt from scratch on every tick.
            defenseTargets.Clear();

            foreach (EntityState unit in State.SnapshotEntities())
            {
                if (State.Phase != MatchPhase.Running)
                {
                    return;
                }

                if (unit.Key.Kind != EntityKind.Unit ||
                    !State.TryGetEntity(unit.Key, out EntityState? self) ||
                    self.HitPoints <= 0 ||
                    !UnitDefinitions.TryGet(self.DefinitionId, out UnitDefinition? def) ||
                    def.Damage <= 0 ||
                    def.AttackRate <= 0 ||
                    IsPassive(self.Key))
                {
                    continue;
                }

                if (!SupplyRules.MayFire(self))
                {
                    // Only firing is refused; the unit stays idle this tick.
                    combat.IdleHost(stamp, self.Key);
                    continue;
                }

                // A unit that did not fire this tick is reported idle to combat.
                if (!UnitCombat(self, def, stamp))
                {
                    combat.IdleHost(stamp, self.Key);
                }
            }

            if (buildings is not null)
            {
                foreach (BuildingSnapshot snapshot in buildings)
                {
                    if (State.Phase != MatchPhase.Running)
                    {
                        return;
                    }

                    if (!snapshot.IsBuilt ||
                        !BuildingDefinitions.TryGet(snapshot.DefinitionId, out BuildingDefinition? buildingDef) ||
                        buildingDef.IsDefense != true ||
                        !State.TryGetEntity(snapshot.Key, out EntityState? defense) ||
                        defense.HitPoints <= 0)
                    {
                        continue;
                    }

                    bool engaged = false;
                    // The search radius is the defense range plus the building-reach padding plus
                    // 1; a defense with no range gets only the padding.
                    List<EntityKey> defenseCandidates = Candidates(
                        defense,
                        (buildingDef.DefenseRange ?? 0) + MaxBuildingReach + 1.0);
                    if (defenseCandidates.Count > 0 &&
                        combat.TryFindTarget(stamp, defense.Key, defenseCandidates, out EntityKey enemy))
                    {
                        defenseTargets[defense.Key] = enemy;
                        combat.TryFireHost(stamp, defense.Key, enemy, out _);
                        engaged = true;
                    }

                    if (!engaged)
                    {
                        combat.IdleHost(stamp, defense.Key);
                    }
                }
            }
        }
        finally
        {
            inCombatTick = false;
            FlushDeaths();
        }
    }

    /// <summary>
    /// Returns true only when a shot was fired this tick. An order that exists implies a record, so
    /// rec is used without a null check in the order branches.
    /// </summary>
    private bool UnitCombat(EntityState self, UnitDefinition def, MatchStamp stamp)
    {
        if (IsGarrisoned(self.Key))
        {
            return GarrisonCombat(self, def, stamp);
        }

        records.TryGetValue(self.Key.Id, out UnitRecord? rec);
        if (rec is not null && !rec.Key.Equals(self.Key))
        {
            rec = null;
        }

        UnitOrder? order = rec?.Order;
        // A unit without a record fights with the Aggressive stance.
        UnitStance stance = rec?.Stance ?? UnitStance.Aggressive;

        // Bridge attacks fire at the aim point, and each hit is applied to the bridge through its
        // rules. The order ends once the bridge is destroyed.
        if (order?.Kind == UnitOrderKind.AttackStructure)
        {
            int index = order.Structure;
            if (bridges is null || index < 0 || bridges.IsDestroyed(index))
            {
                SetOrder(rec!, null);
                return false;
            }

            if (!bridges.TryGetAimPoint(index, self.Position, out WorldPosition aim))
            {
                return false;
            }

            BridgeRules rules = bridges;
            return combat!.TryFireAtStructureHost(
                stamp,
                self.Key,
                aim,
                0,
                damage => rules.ApplyHit(index, damage),
                out _);
        }

        if (order?.Kind == UnitOrderKind.Attack && order.Target.HasValue)
        {
            EntityKey target = order.Target.Value;
            // A target that can no longer be targeted or no longer exists ends the attack and
            // resumes the attack-move when there is one.
            if (!combat!.CanTarget(stamp, self.Key, target) || !State.TryGetEntity(target, out EntityState? enemy))
            {
                if (order.ResumePos.HasValue)
                {
                    SetOrder(rec!, new UnitOrder { Kind = UnitOrderKind.AttackMove, TargetPos = order.ResumePos });
                }
                else
                {
                    SetOrder(rec!, null);
                }

                return false;
            }

            double distance = Flat(self.Position, enemy.Position);
            // Inside minimum range the unit backs off 0.7 times the minimum range, directly away
            // from the enemy. With minimum range 10 and the enemy 4 away, it aims 7 further out,
            // about 11 from the enemy, and does not fire this tick.
            if (def.MinRange is double minRange)
            {
                if (distance < minRange)
                {
                    double dx = self.Position.X - enemy.Position.X;
                    double dz = self.Position.Z - enemy.Position.Z;
                    double length = Math.Sqrt(dx * dx + dz * dz);
                    if (length > 0.1)
                    {
                        WorldPosition away = new(
                            self.Position.X + (dx / length) * minRange * 0.7,
                            self.Position.Y,
                            self.Position.Z + (dz / length) * minRange * 0.7);
                        UpdateDestination(rec!, Sanitize(away, def.IsAir == true));
                    }

                    return false;
                }
            }

            // In range, the unit stops moving and fires.
            if (combat.CanAttack(stamp, self.Key, target))
            {
                UpdateDestination(rec!, null);
                FireUnit(stamp, self.Key, target);
                return true;
            }

            // Hold-stance units never chase; an out-of-range target ends the attack.
            if (stance == UnitStance.Hold)
            {
                if (order.ResumePos.HasValue)
                {
                    SetOrder(rec!, new UnitOrder { Kind = UnitOrderKind.AttackMove, TargetPos = order.ResumePos });
                }
                else
                {
                    SetOrder(rec!, null);
                }
            }
            else
            {
                // Chasing sets the enemy's position as the goal, and the path is kept while the
                // enemy stays in the same cell.
                UpdateDestination(rec!, Sanitize(enemy.Position, def.IsAir == true));
            }

            return false;
        }

        if (order?.Kind == UnitOrderKind.AttackMove)
        {
            // A found enemy turns the attack-move into an automatic attack that remembers the
            // current destination as its resume point. The first shot comes on a later tick, so
            // false is returned.
            List<EntityKey> candidates = Candidates(self, def.Range + MaxBuildingReach + 1.0);
            if (candidates.Count > 0 &&
                combat!.TryFindTarget(stamp, self.Key, candidates, out EntityKey enemy))
            {
                WorldPosition? resume = order.TargetPos;
                SetOrder(rec!, new UnitOrder
                {
                    Kind = UnitOrderKind.Attack,
                    Target = enemy,
                    Automatic = true,
                    ResumePos = resume,
                });
            }

            return false;
        }

        if (order is null && stance != UnitStance.Hold)
        {
            // Idle units scan their weapon range when Standground and 1.5 × range otherwise. Distance
            // is measured to the target's edge, so buildings are judged by their footprint.
            double scan = stance == UnitStance.Standground ? def.Range : def.Range * 1.5;
            // Example: Range 8 with Aggressive stance scans 12 and queries 12 + 24 + 1 = 37. A
            // building whose centre is 15 away with reach 6 has its edge at 9, so it qualifies.
            List<EntityKey> candidates = Candidates(self, scan + MaxBuildingReach + 1.0);
            EntityKey? best = null;
            double bestDistance = double.MaxValue;
            foreach (EntityKey enemy in candidates)
            {
                if (!State.TryGetEntity(enemy, out EntityState? state))
                {
                    continue;
                }

                double reachFromEdge = Math.Max(0.0, Flat(self.Position, state.Position) - Reach(state));
                if (reachFromEdge > scan || reachFromEdge >= bestDistance)
                {
                    continue;
                }

                if (!combat!.CanTarget(stamp, self.Key, enemy))
                {
                    continue;
                }

                best = enemy;
                bestDistance = reachFromEdge;
            }

            if (best is EntityKey chosen && State.TryGetEntity(chosen, out EntityState? enemyState))
            {
                // Creates a record for an idle unit if needed and fires at once when the chosen
                // enemy is already attackable.
                UnitRecord liveRec = GetOrCreate(self.Key);
                SetOrder(
                    liveRec,
                    new UnitOrder
                    {
                        Kind = UnitOrderKind.Attack,
                        Target = chosen,
                        Automatic = true,
                        TargetPos = Sanitize(
                            enemyState.Position,
                            def.IsAir == true),
                    });
                if (combat!.CanAttack(stamp, self.Key, chosen))
                {
                    UpdateDestination(liveRec, null);
                    FireUnit(stamp, self.Key, chosen);
                    return true;
                }
            }
        }

        return false;
    }

    private bool GarrisonCombat(EntityState self, UnitDefinition def, MatchStamp stamp)
    {
        double occupantReach = def.Range * StuckRepathSeconds;
        // Candidates arrive nearest first, and the occupant fires at the first one it can attack.
        foreach (EntityKey raw in Candidates(self, occupantReach + MaxBuildingReach))
        {
            if (combat!.CanAttack(stamp, self.Key, raw))
            {
                FireUnit(stamp, self.Key, raw);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only unit targets can retaliate. A hit with no impact tickets retaliates at once; projectile
    /// hits are queued until the latest impact deadline, and nothing is queued when the list is
    /// full.
    /// </summary>
    private void FireUnit(MatchStamp stamp, EntityKey attacker, EntityKey target)
    {
        double hitPointsBefore = State.TryGetEntity(target, out EntityState? state) ? state.HitPoints : 0.0;
        if (!combat!.TryFireHost(stamp, attacker, target, out CombatFireReceipt? receipt) ||
            receipt is null ||
            target.Kind != EntityKind.Unit)
        {
            return;
        }

        if (receipt.Impacts.Count == 0)
        {
            TryRetaliate(target, attacker, hitPointsBefore);
            return;
        }

        double deadline = 0.0;
        foreach (ImpactTicket impact in receipt.Impacts)
        {
            deadline = Math.Max(deadline, impact.Deadline);
        }

        if (pendingRetaliations.Count < MaxPendingRetaliations)
        {
            pendingRetaliations.Add(new PendingRetaliation
            {
                Victim = target,
                Attacker = attacker,
                HitPointsAtFire = hitPointsBefore,
                Deadline = deadline,
            });
        }
    }

    /// <summary>
    /// Compacts the list in place: entries not yet due keep their order at the front, and due
    /// entries are answered and removed. Example: [due, wait, due, wait] leaves [wait, wait].
    /// </summary>
    private void ProcessPendingRetaliations()
    {
        if (pendingRetaliations.Count == 0)
        {
            return;
        }

        double current = now();
        int pendingKept = 0;
        for (int index = 0; index < pendingRetaliations.Count; index++)
        {
            PendingRetaliation pending = pendingRetaliations[index];
            if (current < pending.Deadline)
            {
                pendingRetaliations[pendingKept++] = pending;
                continue;
            }

            TryRetaliate(pending.Victim, pending.Attacker, pending.HitPointsAtFire);
        }

        pendingRetaliations.RemoveRange(pendingKept, pendingRetaliations.Count - pendingKept);
    }

    internal bool TryRetaliate(EntityKey victimKey, EntityKey attackerKey, double hitPointsBefore)
    {
        if (combat is null ||
            State.Phase != MatchPhase.Running ||
            victimKey.Kind != EntityKind.Unit ||
            attackerKey.Kind != EntityKind.Unit)
        {
            return false;
        }

        // Retaliation needs a living victim that really lost hit points since the shot, and a
        // living attacker.
        if (!State.TryGetEntity(victimKey, out EntityState? victim) ||
            victim.HitPoints <= 0 ||
            !(victim.HitPoints < hitPointsBefore) ||
            !State.TryGetEntity(attackerKey, out EntityState? attacker) ||
            attacker.HitPoints <= 0)
        {
            return false;
        }

        // Harvesters, unarmed units, passive units and garrisoned units do not retaliate.
        if (!UnitDefinitions.TryGet(victim.DefinitionId, out UnitDefinition? def) ||
            def.IsHarvester ||
            def.Damage <= 0 ||
            def.AttackRate <= 0 ||
            IsPassive(victimKey) ||
            IsGarrisoned(victimKey))
        {
            return false;
        }

        records.TryGetValue(victimKey.Id, out UnitRecord? rec);
        if (rec is not null && !rec.Key.Equals(victimKey))
        {
            rec = null;
        }

        UnitOrder? order = rec?.Order;
        // Only idle or attack-moving units answer fire; player-issued moves and attacks are kept.
        if (order is not null && order.Kind != UnitOrderKind.AttackMove)
        {
            return false;
        }

        UnitStance stance = rec?.Stance ?? UnitStance.Aggressive;
        if (stance == UnitStance.Hold)
        {
            return false;
        }

        // Standground units answer only attackers already within weapon range.
        if (stance == UnitStance.Standground && Flat(victim.Position, attacker.Position) > def.Range)
        {
            return false;
        }

        if (!combat.CanTarget(Stamp, victimKey, attackerKey))
        {
            return false;
        }

        // An attack-moving unit resumes toward its destination once the attacker is gone; an idle
        // one gets no resume point and goes idle again.
        WorldPosition? resume = order is null ? null : order.TargetPos;
        SetOrder(GetOrCreate(victimKey), new UnitOrder
        {
            Kind = UnitOrderKind.Attack,
            Target = attackerKey,
            Automatic = true,
            ResumePos = resume,
        });
        // Counts each retaliation order that was actually written.
        Retaliations++;
        return true;
    }
}
