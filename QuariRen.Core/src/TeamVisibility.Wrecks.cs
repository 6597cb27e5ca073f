/*
 * Defines the wreck data types and WreckRules, which turns destroyed units into timed salvage
 * wrecks and resolves each tick what nearby units do with them. OnUnitDestroyed adds a wreck and
 * stages a vehicle block on its grid cell. Tick expires old wrecks, sorts living units into
 * unarmed engineers, armed engineers and harvesters, runs reclaim, and then recycles wrecks for
 * credits through the addCredits callback. ToggleReclaim arms or disarms engineers, and an armed
 * one turns a wreck into a new unit through the Seams hooks. Grid changes stay staged until
 * Commit, and all work stops once the match stamp captured at construction stops being current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core;

/// <summary>A wreck as the public operation layer sees it.</summary>
public sealed class WreckSnapshot
{
    public long Id { get; }
    public string DefinitionId { get; }
    public WorldPosition Position { get; }
    public double Heading { get; }
    public double CreatedAt { get; }
    /// <summary>
    /// Creation time plus 90 seconds; Tick removes the wreck once now reaches this value.
    /// </summary>
    public double ExpiresAt { get; }

    /// <summary>0 when untouched; rises to 1 while an engineer reclaims the wreck.</summary>
    public double ReclaimProgress { get; }

    /// <summary>True while this wreck holds an occupancy-grid vehicle block.</summary>
    public bool BlocksVehicles { get; }

    /// <summary>
    /// Built by WreckRules.Snapshot, where reclaimProgress is the reclaim time divided by 5
    /// seconds, capped at 1.
    /// </summary>
    public WreckSnapshot(long id, string definitionId, WorldPosition position, double heading,
        double createdAt, double expiresAt, double reclaimProgress = 0, bool blocksVehicles = false)
    {
        Id = id;
        DefinitionId = definitionId;
        Position = position;
        Heading = heading;
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
        ReclaimProgress = reclaimProgress;
        BlocksVehicles = blocksVehicles;
    }
}

/// <summary>A wreck recycled for credits by a harvester or an engineer (the caller renders).</summary>
public readonly struct WreckRecycle
{
    public long WreckId { get; }
    public long Owner { get; }
    public EntityKey Recycler { get; }
    public WorldPosition Position { get; }
    public double Credits { get; }
    public bool ByHarvester { get; }
    /// <summary>
    /// Credits already include the Syndicate bonus when the recycler is a non-engineer Syndicate
    /// unit. byHarvester is false for every engineer recycle.
    /// </summary>
    public WreckRecycle(long wreckId, long owner, EntityKey recycler, WorldPosition position,
        double credits = 0, bool byHarvester = false)
    {
        WreckId = wreckId;
        Owner = owner;
        Recycler = recycler;
        Position = position;
        Credits = credits;
        ByHarvester = byHarvester;
    }
}

/// <summary>A wreck reclaim outcome — succeeded with the new unit, or failed with the wreck untouched.</summary>
public readonly struct WreckReclaim
{
    public long WreckId { get; }
    public long Owner { get; }
    public EntityKey Engineer { get; }
    public EntityKey Unit { get; }
    public bool Succeeded { get; }
    public SafeRefusal Reason { get; }

    /// <summary>
    /// On refusal, unit is the default key and reason says why. On success, reason is None.
    /// </summary>
    public WreckReclaim(long wreckId, long owner, EntityKey engineer, EntityKey unit,
        bool succeeded, SafeRefusal reason)
    {
        WreckId = wreckId;
        Owner = owner;
        Engineer = engineer;
        Unit = unit;
        Succeeded = succeeded;
        Reason = reason;
    }
}

/// <summary>Dead units leave salvage wrecks — wrecks block ground movement while they stand, harvesters
/// and engineers recycle them for credits, and an armed engineer can reclaim a wreck into a fresh unit
/// (on refusal the wreck stays put).</summary>
public sealed class WreckRules
{
    private readonly MatchAuthority authority;
    /// <summary>
    /// Receives the owner and the credits for each recycle; salvage credits take no other path
    /// here.
    /// </summary>
    private readonly Action<long, double> addCredits;
    /// <summary>
    /// When no seams object is passed, a default one with every hook null is used. That disables
    /// grid blocking, credit checks and spending, and makes every reclaim fail with
    /// ProducerUnavailable.
    /// </summary>
    private readonly Seams seams;

    /// <summary>The match stamp this module was bound to.</summary>
    private readonly MatchStamp stamp;

    /// <summary>
    /// Set only by Invalidate and never cleared, so invalidation is permanent.
    /// </summary>
    private bool invalidated;

    /// <summary>The module is still live: not invalidated and its match stamp is still the current one.</summary>
    public bool IsValid => !invalidated && authority.State.Stamp.Equals(stamp);

    /// <summary>
    /// Live wrecks in creation order, so index 0 is the oldest; removals keep the order of the
    /// rest.
    /// </summary>
    private readonly List<Wreck> wrecks = new();
    /// <summary>
    /// Holds the results of the latest Tick only; both result lists are cleared at its start,
    /// including on early returns.
    /// </summary>
    private readonly List<WreckRecycle> lastRecycles = new();
    private readonly List<WreckReclaim> lastReclaims = new();
    /// <summary>
    /// Scratch buckets that Tick rebuilds from the entity snapshot each call and then sorts by id.
    /// </summary>
    private readonly List<EntityState> engineers = new();
    private readonly List<EntityState> armedEngineers = new();
    private readonly List<EntityState> harvesters = new();
    /// <summary>
    /// Per-wreck scratch map holding the first harvester in reach for each owner. It is keyed by
    /// owner, so owners are visited in ascending id.
    /// </summary>
    private readonly SortedDictionary<long, EntityState> near = new();
    private readonly SortedSet<long> armed = new();
    /// <summary>
    /// Scratch list reused for stale armed engineer ids and for stale harvest-timer owners.
    /// </summary>
    private readonly List<long> stale = new();
    /// <summary>
    /// Wreck ids start at 1 and only grow, so a dropped wreck's id is never reused.
    /// </summary>
    private long nextId = 1;
    /// <summary>
    /// Lifetime counters; Invalidate does not reset them.
    /// </summary>
    public long Created { get; private set; }
    public long Recycled { get; private set; }
    public long Reclaimed { get; private set; }
    public int Count => wrecks.Count;
    public IReadOnlyList<WreckRecycle> LastRecycles => lastRecycles;
    public IReadOnlyList<WreckReclaim> LastReclaims => lastReclaims;

    public WreckRules(MatchAuthority authority, Action<long, double> addCredits, Seams? seams = null)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.addCredits = addCredits ?? throw new ArgumentNullException(nameof(addCredits));
        this.seams = seams ?? new Seams();
        // Captures the current stamp, so the module serves only this match from then on.
        stamp = authority.State.Stamp;
    }

    /// <summary>Permanently invalidate this module: release every wreck's grid block, commit the grid,
    /// then drop the wrecks, the last results and the reclaim modes.</summary>
    public void Invalidate()
    {
        // Blocks are released and committed before the list is cleared, because Unblock needs each
        // wreck's stored cell.
        invalidated = true;
        foreach (Wreck w in wrecks) { Unblock(w); }
        Commit();
        wrecks.Clear();
        lastRecycles.Clear();
        lastReclaims.Clear();
        armed.Clear();
    }

    /// <summary>
    /// Stricter than IsValid because it also asks the authority whether the stamp is current.
    /// Mutating entry points use this check, while IsNearSalvage and Snapshot use IsValid alone.
    /// </summary>
    private bool Running() => IsValid && authority.IsCurrent(stamp);

    /// <summary>
    /// True only for a participating roster entry with a positive team. team stays 0 when the
    /// player is missing or not participating.
    /// </summary>
    private bool Team(long owner, out int team)
    {
        team = 0;
        return authority.State.TryGetPlayer(owner, out RosterEntry player) && player.Participating &&
            (team = player.Team) > 0;
    }

    /// <summary>
    /// Null unless the seam grid exists, is valid and carries this module's stamp, so a grid
    /// belonging to another match is never touched.
    /// </summary>
    private OccupancyGrid? Grid =>
        seams.Grid is { IsValid: true } grid && grid.Stamp.Equals(stamp) ? grid : null;

    /// <summary>
    /// The cell is recorded even when no block is placed, so InReach can still use the cell test.
    /// No block goes onto a statically unwalkable cell, an occupied cell or a bridge deck, and a
    /// throwing bridge check counts as a bridge. Blocking records whether the grid accepted the
    /// staged block.
    /// </summary>
    private void TryBlock(Wreck w)
    {
        OccupancyGrid? grid = Grid;
        if (grid == null || !grid.WorldToCell(w.Position.X, w.Position.Z, out int x, out int z)) { return; }
        w.CellX = x;
        w.CellZ = z;
        if (!grid.IsStaticWalkable(x, z) || grid.TryGetOccupant(x, z, out _)) { return; }
        bool bridge = false;
        if (seams.IsBridgeDeck != null)
        {
            try { bridge = seams.IsBridgeDeck(w.Position); } catch { bridge = true; }
        }
        if (bridge) { return; }
        w.Blocking = grid.StageVehicleBlock(stamp, x, z, true);
    }

    /// <summary>
    /// Blocking is cleared before the release is staged, so a second call does nothing. If the grid
    /// is gone or belongs to another match, only the flag changes. The release takes effect at the
    /// next Commit.
    /// </summary>
    private void Unblock(Wreck w)
    {
        if (!w.Blocking) { return; }
        w.Blocking = false;
        OccupancyGrid? grid = seams.Grid;
        if (grid is { IsValid: true } && grid.Stamp.Equals(stamp))
        {
            grid.StageVehicleBlock(stamp, w.CellX, w.CellZ, false);
        }
    }

    /// <summary>
    /// Applies the staged blocks and releases. Grid exceptions are swallowed so that a tick still
    /// completes.
    /// </summary>
    private void Commit()
    {
        try { Grid?.CommitVehicleBlocks(); }
        catch { }
    }

    /// <summary>
    /// Expiry, the 32-wreck cap and recycling all remove through here so their blocks are released.
    /// A successful reclaim instead releases the block inside CompleteReclaim.
    /// </summary>
    private void RemoveAt(int i)
    {
        Unblock(wrecks[i]);
        wrecks.RemoveAt(i);
    }

    /// <summary>A unit DESTROYED (not decommissioned) leaves a wreck; buildings leave none.</summary>
    public bool OnUnitDestroyed(EntityState dead, double now)
    {
        // Refuses non-units, non-finite positions or times, unknown definitions and unit types
        // whose config leaves no wreck.
        if (!Running() || dead == null) { return false; }
        if (dead.Key.Kind != EntityKind.Unit || !dead.Position.IsFinite || !CoreLimits.Finite(now))
        {
            return false;
        }
        if (!QuariRen.Definitions.UnitDefinitions.TryGet(dead.DefinitionId, out QuariRen.Definitions.UnitDefinition? def))
        {
            return false;
        }
        if (!GameplayConfig.LeavesWreck(def))
        {
            return false;
        }
        // At 32 live wrecks the oldest is released and dropped first, so the 33rd death evicts the
        // earliest wreck.
        if (wrecks.Count >= 32) { RemoveAt(0); }
        // Each wreck lasts 90 seconds: one created at now = 10 expires at 100.
        Wreck wreck = new()
        {
            Id = nextId++,
            DefinitionId = dead.DefinitionId,
            Position = dead.Position,
            Heading = dead.HeadingRadians,
            CreatedAt = now,
            ExpiresAt = now + 90.0,
        };
        // The block is only staged here; it takes effect at the next Commit, which Tick performs.
        TryBlock(wreck);
        wrecks.Add(wreck);
        Created++;
        return true;
    }

    /// <summary>Is this unit an engineer currently armed to reclaim wrecks?</summary>
    public bool IsReclaimArmed(EntityKey key) => key.Kind == EntityKind.Unit && armed.Contains(key.Id);

    /// <summary>Engineers currently set to reclaim.</summary>
    public IReadOnlyCollection<long> ArmedUnitIds => armed;

    /// <summary>Is this toggle valid and currently applicable?</summary>
    public SafeRefusal ValidateReclaim(long owner, IReadOnlyList<long> unitIds)
    {
        // Only living engineers owned by owner count. Other ids are skipped rather than refused,
        // and the selection is refused only when none count.
        if (!Running() || unitIds == null || !Team(owner, out _)) { return SafeRefusal.MissingPrerequisites; }
        bool any = false;
        // Set when at least one counted engineer is not yet armed, which makes the toggle an
        // arming. Arming then needs 100 credits, but only if a HasCredits hook exists, and the
        // credits are checked, not spent.
        bool startingRespectsFunds = false;
        foreach (long id in unitIds)
        {
            if (!authority.State.TryGetEntity(new EntityKey(authority.State.MatchUid, EntityKind.Unit, id), out EntityState? unit)
                || unit!.Owner != owner || unit.HitPoints <= 0 || unit.DefinitionId != "Engineer")
            {
                continue;
            }
            any = true;
            if (!armed.Contains(id))
            {
                startingRespectsFunds = true;
            }
        }
        if (!any)
        {
            // Missing prerequisites covers an empty, wrong-owner, dead, or non-engineer selection.
            return SafeRefusal.MissingPrerequisites;
        }
        // Deactivation is always allowed, even when broke.
        if (startingRespectsFunds && seams.HasCredits != null && !SafeHas(owner, 100.0))
        {
            return SafeRefusal.InsufficientCredits;
        }
        return SafeRefusal.None;
    }

    /// <summary>Toggle the owner's living engineers between "eat wrecks" and "obey standing orders":
    /// when any selected engineer is not yet armed, all of them are armed; otherwise all are disarmed.
    /// Returns the engineers that were toggled.</summary>
    public List<EntityKey> ToggleReclaim(long owner, IReadOnlyList<long> unitIds)
    {
        List<EntityKey> result = new();
        // A refused toggle returns an empty list and changes nothing.
        if (ValidateReclaim(owner, unitIds) != SafeRefusal.None) { return result; }
        // Applies the same filter as ValidateReclaim and drops repeated ids, so an id listed twice
        // toggles once. Selecting armed 5 and unarmed 7 arms both, while selecting armed 5 and
        // armed 7 disarms both.
        List<long> targets = new();
        bool starting = false;
        foreach (long id in unitIds!)
        {
            if (!authority.State.TryGetEntity(new EntityKey(authority.State.MatchUid, EntityKind.Unit, id), out EntityState? unit)
                || unit!.Owner != owner || unit.HitPoints <= 0 || unit.DefinitionId != "Engineer"
                || targets.Contains(id))
            {
                continue;
            }
            targets.Add(id);
            if (!armed.Contains(id)) { starting = true; }
        }
        // Starting: publish the mode. Disarming also clears any in-flight interaction.
        foreach (long id in targets)
        {
            if (starting) { armed.Add(id); }
            else { Disarm(id); }
            result.Add(new EntityKey(authority.State.MatchUid, EntityKind.Unit, id));
        }
        return result;
    }

    /// <summary>
    /// Also frees any wreck this engineer was reclaiming and resets that wreck's progress to 0, so
    /// another armed engineer can claim it.
    /// </summary>
    private void Disarm(long engineerId)
    {
        armed.Remove(engineerId);
        foreach (Wreck w in wrecks)
        {
            if (w.ReclaimEngineer == engineerId)
            {
                w.ReclaimEngineer = 0;
                w.ReclaimSeconds = 0;
            }
        }
    }

    /// <summary>
    /// Callers check that the hook is non-null first. A throwing hook counts as not having the
    /// credits.
    /// </summary>
    private bool SafeHas(long owner, double amount)
    {
        try { return seams.HasCredits!(owner, amount); } catch { return false; }
    }

    private bool InReach(EntityState unit, Wreck w) => InReach(unit.Position, w);

    /// <summary>Is the position within reach of a wreck that no engineer is reclaiming?</summary>
    public bool IsNearSalvage(WorldPosition p)
    {
        // Uses IsValid rather than Running, and applies the same reach test as recycling.
        if (!IsValid || !p.IsFinite) { return false; }
        foreach (Wreck w in wrecks)
        {
            if (w.ReclaimEngineer == 0 && InReach(p, w)) { return true; }
        }
        return false;
    }

    private bool InReach(WorldPosition pos, Wreck w)
    {
        // A squared distance of 25 means a 5-unit horizontal radius, so a unit offset by (3, 4) is
        // exactly in reach.
        if (Flat2(pos, w.Position) <= 25.0) { return true; }
        OccupancyGrid? grid = Grid;
        // Outside the radius, any cell in the 3x3 block around the wreck's cell counts. A wreck
        // without a recorded cell (CellX of -1), or a missing grid, gets only the radius test.
        if (grid == null || w.CellX < 0 || !grid.WorldToCell(pos.X, pos.Z, out int x, out int z)) { return false; }
        return Math.Abs(x - w.CellX) <= 1 && Math.Abs(z - w.CellZ) <= 1;
    }

    /// <summary>Advance expiry, recycling and reclaim. An unarmed engineer in reach recycles a wreck at once,
    /// a harvester after standing in reach for 3 s (1.5 s for the Syndicate); an armed engineer reclaims it.</summary>
    public void Tick(double dt, double now)
    {
        lastRecycles.Clear();
        lastReclaims.Clear();
        // A non-finite or negative dt, or a non-finite now, skips the tick. Staged grid changes
        // are still flushed while the module is valid.
        if (!Running() || !CoreLimits.Finite(dt) || dt < 0 || !CoreLimits.Finite(now))
        {
            if (IsValid) { Commit(); }
            return;
        }
        // Walks backwards so that removals don't shift indices not yet visited.
        for (int i = wrecks.Count - 1; i >= 0; i--)
        {
            if (now >= wrecks[i].ExpiresAt) { RemoveAt(i); }
        }
        engineers.Clear();
        armedEngineers.Clear();
        harvesters.Clear();
        foreach (EntityState entity in authority.State.SnapshotEntities())
        {
            if (entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0) { continue; }
            WorldPosition pos = entity.Position;
            // Units whose owners lack a participating positive team are left out of every bucket.
            if (!pos.IsFinite || !Team(entity.Owner, out _)) { continue; }
            // Each engineer goes into exactly one bucket, chosen by its armed state. Harvesters
            // are non-engineer units whose definition is a harvester.
            if (entity.DefinitionId == "Engineer")
            {
                if (armed.Contains(entity.Key.Id)) { armedEngineers.Add(entity); } else { engineers.Add(entity); }
            }
            else if (QuariRen.Definitions.UnitDefinitions.TryGet(entity.DefinitionId, out QuariRen.Definitions.UnitDefinition? def)
                     && def.IsHarvester)
            {
                harvesters.Add(entity);
            }
        }
        // More armed ids than armed engineers found means some armed engineers died, vanished or
        // were filtered out. They are disarmed so that their wreck claims are freed.
        if (armed.Count > armedEngineers.Count)
        {
            stale.Clear();
            foreach (long id in armed)
            {
                bool alive = false;
                foreach (EntityState engineer in armedEngineers)
                {
                    if (engineer.Key.Id == id) { alive = true; break; }
                }
                if (!alive) { stale.Add(id); }
            }
            foreach (long id in stale) { Disarm(id); }
        }
        // With no wrecks there is nothing to reclaim or recycle, but releases staged by expiry
        // still need committing.
        if (wrecks.Count == 0) { Commit(); return; }
        // Sorting by id makes every pick deterministic: the lowest-id unit in reach is chosen, and
        // armed engineers claim wrecks in ascending id order.
        engineers.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));
        armedEngineers.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));
        harvesters.Sort((a, b) => a.Key.Id.CompareTo(b.Key.Id));
        // Reclaim runs before recycling, so a wreck claimed or reclaimed this tick cannot also be
        // recycled below.
        ReclaimTick(dt);
        if (engineers.Count == 0 && harvesters.Count == 0)
        {
            // When there are no recyclers anywhere, every harvest timer resets to zero.
            foreach (Wreck w in wrecks) { w.HarvestSeconds.Clear(); }
            Commit();
            return;
        }
        for (int i = 0; i < wrecks.Count; i++)
        {
            Wreck w = wrecks[i];
            // A wreck held by an armed engineer cannot be recycled, and the harvest timers on it
            // restart from zero.
            if (w.ReclaimEngineer != 0) { w.HarvestSeconds.Clear(); continue; }
            EntityState? brawnyHarvester = null;
            // An unarmed engineer in reach takes priority over any harvester and recycles with no
            // wait.
            foreach (EntityState engineer in engineers)
            {
                if (InReach(engineer, w)) { brawnyHarvester = engineer; break; }
            }
            // An unarmed engineer in reach recycles at once; otherwise each owner's harvesters run
            // their own timer.
            if (brawnyHarvester == null)
            {
                near.Clear();
                foreach (EntityState harvester in harvesters)
                {
                    // Only the lowest-id harvester of each owner in reach is kept. Several
                    // harvesters of one owner therefore share one timer rather than speeding it
                    // up.
                    if (InReach(harvester, w) && !near.ContainsKey(harvester.Owner)) { near[harvester.Owner] = harvester; }
                }
                stale.Clear();
                // Owners whose harvesters left reach lose their accumulated time, so the standing
                // time must be unbroken.
                foreach (long owner in w.HarvestSeconds.Keys)
                {
                    if (!near.ContainsKey(owner)) { stale.Add(owner); }
                }
                foreach (long owner in stale) { w.HarvestSeconds.Remove(owner); }
                // Every nearby owner's timer advances, but only the first owner in ascending id to
                // reach its threshold recycles. With dt 0.5, a non-Syndicate owner crosses 3
                // seconds on its sixth tick in reach. The 1e-9 slack lets floating-point sums that
                // fall just short of the threshold still count.
                foreach (KeyValuePair<long, EntityState> pending in near)
                {
                    w.HarvestSeconds.TryGetValue(pending.Key, out double elapsed);
                    elapsed += dt;
                    w.HarvestSeconds[pending.Key] = elapsed;
                    if (brawnyHarvester == null && elapsed >= HarvesterRecycleSecondsFor(pending.Key) - 1e-9)
                    {
                        brawnyHarvester = pending.Value;
                    }
                }
            }
            if (brawnyHarvester == null) { continue; }
            // def may be null when the wreck's definition is unknown; it is passed to
            // SalvageReward as it is.
            QuariRen.Definitions.UnitDefinitions.TryGet(w.DefinitionId, out QuariRen.Definitions.UnitDefinition? def);
            double credits = GameplayConfig.SalvageReward(def);
            // Syndicate recyclers other than engineers earn a third more salvage.
            if (brawnyHarvester.DefinitionId != "Engineer"
                && FactionCatalog.FactionOf(authority.State, brawnyHarvester.Owner) is Faction.Syndicate)
            {
                // A reward of 150 becomes 200, and a reward of 100 becomes 133 after rounding.
                credits = Math.Round(credits * 1.3333333333333333);
            }
            addCredits(brawnyHarvester.Owner, credits);
            // ByHarvester is true only for a recycler that is not an engineer and whose definition
            // is a harvester.
            lastRecycles.Add(new WreckRecycle(w.Id, brawnyHarvester.Owner, brawnyHarvester.Key, w.Position, credits,
                brawnyHarvester.DefinitionId != "Engineer"
                && QuariRen.Definitions.UnitDefinitions.TryGet(brawnyHarvester.DefinitionId, out QuariRen.Definitions.UnitDefinition? hDef)
                && hDef.IsHarvester));
            Recycled++;
            // The index steps back after a removal so that the wreck now at i is not skipped.
            RemoveAt(i);
            i--;
        }
        // Commits the releases from expiry, recycling and reclaim together.
        Commit();
    }

    private void ReclaimTick(double dt)
    {
        // First pass: a claim lapses, losing all progress, when its engineer is no longer a living
        // armed engineer or has left reach.
        foreach (Wreck w in wrecks)
        {
            if (w.ReclaimEngineer != 0)
            {
                EntityState? occupying = null;
                foreach (EntityState engineer in armedEngineers)
                {
                    if (engineer.Key.Id == w.ReclaimEngineer) { occupying = engineer; break; }
                }
                if (occupying == null || !InReach(occupying, w)) { w.ReclaimEngineer = 0; w.ReclaimSeconds = 0; }
            }
        }
        // Second pass: each idle armed engineer, in ascending id order, claims the nearest free
        // reclaimable wreck in reach, so an engineer holds at most one wreck.
        foreach (EntityState engineer in armedEngineers)
        {
            bool reclaiming = false;
            foreach (Wreck w in wrecks)
            {
                if (w.ReclaimEngineer == engineer.Key.Id) { reclaiming = true; break; }
            }
            if (reclaiming) { continue; }
            Wreck? target = null;
            double best = double.MaxValue;
            foreach (Wreck w in wrecks)
            {
                if (w.ReclaimEngineer != 0 || !GameplayConfig.IsReclaimable(w.DefinitionId) || !InReach(engineer, w)) { continue; }
                double d = Flat2(engineer.Position, w.Position);
                // A wreck must be closer by more than 1e-9 to win, so on a tie the earlier, older
                // wreck in the list is kept.
                if (d < best - 1e-9) { best = d; target = w; }
            }
            if (target != null)
            {
                target.ReclaimEngineer = engineer.Key.Id;
                target.ReclaimSeconds = 0;
                // Claiming a wreck wipes all harvester progress on it.
                target.HarvestSeconds.Clear();
            }
        }
        // Third pass: progress includes this tick's dt even for a wreck just claimed. The reclaim
        // completes at 5 seconds, with slack for float sums, so with dt 1 it finishes on the fifth
        // tick after the claim.
        for (int i = 0; i < wrecks.Count; i++)
        {
            Wreck w = wrecks[i];
            if (w.ReclaimEngineer == 0) { continue; }
            w.ReclaimSeconds += dt;
            if (w.ReclaimSeconds < 4.999999999) { continue; }
            EntityState? eng = null;
            foreach (EntityState engineer in armedEngineers)
            {
                if (engineer.Key.Id == w.ReclaimEngineer) { eng = engineer; break; }
            }
            if (eng == null) { w.ReclaimEngineer = 0; w.ReclaimSeconds = 0; continue; }
            // On success the block was already released, so the entry is removed directly. On
            // failure the wreck stays and is free to be claimed again.
            if (CompleteReclaim(w, eng)) { wrecks.RemoveAt(i); i--; }
        }
    }

    private bool CompleteReclaim(Wreck w, EntityState eng)
    {
        long owner = eng.Owner;
        QuariRen.Definitions.UnitDefinitions.TryGet(w.DefinitionId, out QuariRen.Definitions.UnitDefinition? type);
        // The cost is checked before spawning but only spent after the spawn succeeds.
        double cost = GameplayConfig.ReclaimCost(type);
        if (seams.TrySpawn == null || type == null)
        {
            Disarm(eng.Key.Id);
            lastReclaims.Add(new WreckReclaim(w.Id, owner, eng.Key, default, false, SafeRefusal.ProducerUnavailable));
            return false;
        }
        // Every refusal disarms the engineer, which also frees this wreck and zeroes its progress.
        // The engineer itself survives.
        if (seams.HasCredits != null && !SafeHas(owner, cost))
        {
            Disarm(eng.Key.Id);
            lastReclaims.Add(new WreckReclaim(w.Id, owner, eng.Key, default, false, SafeRefusal.InsufficientCredits));
            return false;
        }
        // The block is released before spawning because the unit spawns at the wreck's position.
        // It is restored after a failed spawn or payment only if the wreck had one.
        bool wasBlocking = w.Blocking;
        Unblock(w);
        EntityKey unit = default;
        // A throwing spawn hook counts as a failed spawn.
        try { unit = seams.TrySpawn(owner, w.DefinitionId, w.Position); } catch { unit = default; }
        if (!unit.IsValid)
        {
            if (wasBlocking) { TryBlock(w); }
            Disarm(eng.Key.Id);
            lastReclaims.Add(new WreckReclaim(w.Id, owner, eng.Key, default, false, SafeRefusal.InvalidPlacement));
            return false;
        }
        // Without a TrySpend hook the reclaim costs nothing; a throwing hook counts as unpaid.
        bool paid = true;
        if (seams.TrySpend != null)
        {
            try { paid = seams.TrySpend(owner, cost); } catch { paid = false; }
        }
        if (!paid)
        {
            // Payment failed after spawning, so the new unit is removed again and the wreck is
            // restored as it was.
            authority.RemoveEntity(unit);
            if (wasBlocking) { TryBlock(w); }
            Disarm(eng.Key.Id);
            lastReclaims.Add(new WreckReclaim(w.Id, owner, eng.Key, default, false, SafeRefusal.InsufficientCredits));
            return false;
        }
        // The new unit arrives at a quarter of its hit points.
        if (authority.State.TryGetEntity(unit, out EntityState? fresh))
        {
            // A unit with 400 maximum hit points starts with 100, and one with a maximum of 2
            // still gets 1. The unit also takes the wreck's heading.
            authority.TryUpdateEntity(unit, owner, fresh!.Position, w.Heading,
                Math.Max(1.0, fresh.MaxHitPoints * 0.25), fresh.ResourceAmount);
        }
        armed.Remove(eng.Key.Id);
        // Success consumes the engineer: it leaves the armed set and is removed from the match.
        authority.RemoveEntity(eng.Key);
        Reclaimed++;
        lastReclaims.Add(new WreckReclaim(w.Id, owner, eng.Key, unit, true, SafeRefusal.None));
        return true;
    }

    /// <summary>
    /// The threshold depends on the owner's faction, not on the harvester type.
    /// </summary>
    private double HarvesterRecycleSecondsFor(long owner)
    {
        // Syndicate harvesters recycle in 1.5 s instead of 3 s.
        return FactionCatalog.FactionOf(authority.State, owner) == Faction.Syndicate
            ? 1.5
            : 3.0;
    }

    /// <summary>Wreck cover: a non-air victim of infantry armor hit by a cover weapon takes half damage when a
    /// wreck stands within 6 of it, no farther than the shooter and within 60 degrees of the line toward the
    /// shooter, or right on the victim.</summary>
    public double CoverMultiplier(EntityState attacker, EntityState victim, string weapon)
    {
        // A non-cover weapon, a missing entity or the absence of wrecks leaves damage unchanged at
        // 1.0.
        if (wrecks.Count == 0 || attacker == null || victim == null || !GameplayConfig.IsCoverWeapon(weapon)) { return 1.0; }
        if (victim.Key.Kind != EntityKind.Unit
            || !QuariRen.Definitions.UnitDefinitions.TryGet(victim.DefinitionId, out QuariRen.Definitions.UnitDefinition? vt)
            || vt.ArmorType != QuariRen.Definitions.ArmorType.Infantry || vt.IsAir == true) { return 1.0; }
        double dx = attacker.Position.X - victim.Position.X;
        double dz = attacker.Position.Z - victim.Position.Z;
        double shot = Math.Sqrt(dx * dx + dz * dz);
        // An attacker on the same spot as the victim gives no direction, so there is no cover.
        if (shot < 1e-6) { return 1.0; }
        // 36 is 6 squared, so wrecks are compared by squared distance without a square root until
        // needed.
        double r2 = 36.0;
        foreach (Wreck w in wrecks)
        {
            double wx = w.Position.X - victim.Position.X;
            double wz = w.Position.Z - victim.Position.Z;
            double d2 = wx * wx + wz * wz;
            if (d2 > r2) { continue; }
            double d = Math.Sqrt(d2);
            // A wreck right on the victim covers it from any direction.
            if (d < 1e-6) { return 0.5; }
            if (d > shot) { continue; }
            // The cosine between the victim-to-wreck and victim-to-shooter directions must be at
            // least 0.5, that is, within 60 degrees. With the shooter at (10,0), the victim at the
            // origin and a wreck at (3,3), the distance is about 4.24 and the cosine about 0.71,
            // so damage is halved. A wreck at (0,5) has a cosine of 0 and gives no cover.
            if ((wx * dx + wz * dz) / (d * shot) >= 0.5)
            {
                return 0.5;
            }
        }
        // The first qualifying wreck decides, so several wrecks never cut damage below half.
        return 1.0;
    }

    /// <summary>
    /// Returns an empty list once the module is invalid. Progress shows 0.5 at 2.5 seconds of
    /// reclaim and stays 0 for unclaimed wrecks.
    /// </summary>
    public ReadOnlyCollection<WreckSnapshot> Snapshot()
    {
        List<WreckSnapshot> snapshots = new(wrecks.Count);
        if (IsValid)
        {
            foreach (Wreck w in wrecks)
            {
                snapshots.Add(new WreckSnapshot(w.Id, w.DefinitionId, w.Position, w.Heading, w.CreatedAt, w.ExpiresAt,
                    w.ReclaimEngineer != 0 ? Math.Min(1.0, w.ReclaimSeconds / 5.0) : 0.0,
                    w.Blocking));
            }
        }
        return snapshots.AsReadOnly();
    }

    /// <summary>
    /// Squared distance in the horizontal X–Z plane; height is ignored, and callers compare the
    /// result against squared limits.
    /// </summary>
    private static double Flat2(WorldPosition a, WorldPosition b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Mutable internal record. ReclaimEngineer 0 means unclaimed, CellX and CellZ stay -1 until a
    /// grid cell is found, and HarvestSeconds holds one standing-time timer per owner.
    /// </summary>
    private sealed class Wreck
    {
        internal long Id;
        internal string DefinitionId = "";
        internal WorldPosition Position;
        internal double Heading;
        internal double CreatedAt;
        internal double ExpiresAt;
        internal bool Blocking;
        internal long ReclaimEngineer;
        internal double ReclaimSeconds;
        internal int CellX = -1, CellZ = -1;
        internal readonly SortedDictionary<long, double> HarvestSeconds = new();
    }

    /// <summary>
    /// Public fields are read on each use, so hooks can be assigned or replaced after the module is
    /// built.
    /// </summary>
    public sealed class Seams
    {
        public OccupancyGrid? Grid;
        public Func<WorldPosition, bool>? IsBridgeDeck;
        public Func<long, double, bool>? HasCredits;
        public Func<long, double, bool>? TrySpend;
        public Func<long, string, WorldPosition, EntityKey>? TrySpawn;
    }
}
