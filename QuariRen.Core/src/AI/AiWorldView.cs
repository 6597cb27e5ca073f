using System;
using System.Collections.ObjectModel;

namespace QuariRen.Core.AI;

/// <summary>
/// The AI's world view over one match: identity, map and entities come from the match state,
/// economy, buildings, queues, harvesters and visibility from the rules reader, base sites from
/// the blueprint.
/// </summary>
public sealed class AiWorldView : IAiWorldView, IAiSupplyView
{
    private readonly MatchState state;
    private readonly IAiRulesReader rules;
    private readonly MapBlueprint blueprint;

    /// <summary>
    /// Supply-truck snapshot by key, null for no truck; without it no truck is ever reported.
    /// </summary>
    public Func<EntityKey, SupplyTruckSnapshot> SupplyLookup { get; set; }

    public AiWorldView(MatchState state, IAiRulesReader rules, MapBlueprint blueprint)
    {
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.rules = rules ?? throw new ArgumentNullException(nameof(rules));
        this.blueprint = blueprint ?? throw new ArgumentNullException(nameof(blueprint));
    }

    public string MatchUid => state.MatchUid;
    public long Epoch => state.Epoch;
    public MatchPhase Phase => state.Phase;
    public double MapWidth => state.MapWidth;
    public double MapHeight => state.MapHeight;
    public double GridSize => blueprint.GridSize;
    public int GridWidth => state.GridWidth;
    public int GridHeight => state.GridHeight;

    public bool HasCredits(long owner, double amount) => rules.HasCredits(owner, amount);
    public double GetCredits(long owner) => rules.GetCredits(owner);
    public double GetEnergyProduced(long owner) => rules.GetEnergyProduced(owner);
    public double GetEnergyConsumed(long owner) => rules.GetEnergyConsumed(owner);
    public ReadOnlyCollection<BuildingSnapshot> SnapshotBuildings() => rules.SnapshotBuildings();
    public bool CanPlaceAt(long owner, string buildingType, int gridX, int gridZ) => rules.CanPlaceAt(owner, buildingType, gridX, gridZ);
    public bool TryGetProductionQueue(EntityKey buildingKey, out ProductionQueueSnapshot snapshot) => rules.TryGetProductionQueue(buildingKey, out snapshot);
    public ReadOnlyCollection<HarvesterSnapshot> SnapshotHarvesters() => rules.SnapshotHarvesters();
    public ReadOnlyCollection<EntityState> SnapshotEntities() => state.SnapshotEntities();
    public bool IsEntityVisible(int team, EntityState entity) => rules.IsEntityVisible(team, entity);

    /// <summary>
    /// Hostile means owned by a participating player of another team; neutral entities never are.
    /// </summary>
    public bool IsHostile(int team, EntityState entity) =>
        entity != null && state.TryGetPlayer(entity.Owner, out RosterEntry owner) && owner.Participating && owner.Team != team;

    /// <summary>
    /// The visible hostile building nearest to the team's own base site; while none is seen, the
    /// nearest base site of a team in play against it.
    /// </summary>
    public WorldPosition? GetEnemyBasePosition(int myTeam)
    {
        WorldPosition? home = null;
        foreach (BaseSite site in blueprint.BaseSites) if (site.TeamId == myTeam) { home = site.Position; break; }

        WorldPosition? best = null;
        double bestD = double.MaxValue;
        foreach (EntityState e in state.SnapshotEntities())
        {
            if (e.Key.Kind != EntityKind.Building || e.HitPoints <= 0 || !IsHostile(myTeam, e) || !IsEntityVisible(myTeam, e)) continue;
            double d = Flat2(home, e.Position);
            if (d < bestD) { bestD = d; best = e.Position; }
        }
        if (best.HasValue) return best;

        var roster = state.SnapshotRoster();
        foreach (BaseSite site in blueprint.BaseSites)
        {
            if (site.TeamId == myTeam) continue;
            bool inPlay = false;
            foreach (RosterEntry entry in roster) if (entry.Participating && entry.Team == site.TeamId) { inPlay = true; break; }
            double d = Flat2(home, site.Position);
            if (inPlay && d < bestD) { bestD = d; best = site.Position; }
        }
        return best;
    }

    public bool TryGetOwnSupplyTruck(long owner, EntityKey truck, out SupplyTruckSnapshot snapshot)
    {
        snapshot = SupplyLookup?.Invoke(truck);
        if (snapshot != null && snapshot.Owner == owner) return true;
        snapshot = null;
        return false;
    }

    // Squared distance on the X/Z plane; every position is equally near when there is no home.
    private static double Flat2(WorldPosition? home, WorldPosition p)
    {
        if (!home.HasValue) return 0;
        double dx = p.X - home.Value.X, dz = p.Z - home.Value.Z;
        return dx * dx + dz * dz;
    }
}
