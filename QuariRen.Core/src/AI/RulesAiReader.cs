/*
 * Gives the AI read-only access to the game rules. It forwards each credit, energy, building,
 * production, harvester and visibility query to the rules object that owns it. The two optional
 * rules objects are replaced by fixed answers when absent, so callers never need null checks.
 */
using System;
using System.Collections.ObjectModel;

namespace QuariRen.Core.AI;

/// <summary>
/// Canonical AI reader bound to the authoritative rules objects.
/// It only exposes rules-level snapshots/queries and does not read scene state.
/// </summary>
public sealed class RulesAiReader : IAiRulesReader
{
    private readonly BuildingRules buildingRules;
    private readonly EconomyRules economyRules;
    private readonly ProductionRules productionRules;
    private readonly HarvesterRules? harvesterRules;
    private readonly TeamVisibility? visibility;

    /// <summary>
    /// The three required rules objects throw ArgumentNullException when null. Harvester and
    /// visibility rules may be omitted, which changes only SnapshotHarvesters and IsEntityVisible.
    /// </summary>
    public RulesAiReader(BuildingRules buildingRules, EconomyRules economyRules, ProductionRules productionRules, HarvesterRules? harvesterRules = null, TeamVisibility? visibility = null)
    {
        this.buildingRules = buildingRules ?? throw new ArgumentNullException(nameof(buildingRules));
        this.economyRules = economyRules ?? throw new ArgumentNullException(nameof(economyRules));
        this.productionRules = productionRules ?? throw new ArgumentNullException(nameof(productionRules));
        this.harvesterRules = harvesterRules;
        this.visibility = visibility;
    }

    public bool HasCredits(long owner, double amount) => economyRules.HasCredits(owner, amount);
    
    public double GetCredits(long owner) => economyRules.GetCredits(owner);
    
    public double GetEnergyProduced(long owner) => economyRules.GetEnergyProduced(owner);
    
    public double GetEnergyConsumed(long owner) => economyRules.GetEnergyConsumed(owner);

    public ReadOnlyCollection<BuildingSnapshot> SnapshotBuildings() => buildingRules.SnapshotBuildings();

    /// <summary>
    /// The placement failure reason from the building rules is discarded, so the AI learns only yes
    /// or no.
    /// </summary>
    public bool CanPlaceAt(long owner, string buildingType, int gridX, int gridZ) =>
        buildingRules.CanPlaceAt(owner, buildingType, gridX, gridZ, out _);

    /// <summary>
    /// Passes the production rules' result and snapshot through unchanged.
    /// </summary>
    public bool TryGetProductionQueue(EntityKey buildingKey, out ProductionQueueSnapshot snapshot) =>
        productionRules.TryGetSnapshot(buildingKey, out snapshot);

    /// <summary>
    /// Without harvester rules, a shared empty read-only list is returned rather than null.
    /// </summary>
    public ReadOnlyCollection<HarvesterSnapshot> SnapshotHarvesters() =>
        harvesterRules is null ? NoHarvesters : harvesterRules.SnapshotHarvesters();

    public bool IsEntityVisible(int team, EntityState? entity)
    {
        // No visibility authority: nothing is hidden.
        if (visibility is null) { return true; }
        // For a team the visibility rules hide an entity from, only buildings with owner 0 still
        // pass. A hidden enemy unit or a null entity returns false.
        if (visibility.IsVisible(team, entity)) { return true; }
        // Unowned buildings stay visible.
        return entity is not null && entity.Key.Kind == EntityKind.Building && entity.Owner == 0;
    }

    /// <summary>
    /// One shared instance serves every call, since a read-only wrapper over an empty array cannot
    /// change.
    /// </summary>
    private static readonly ReadOnlyCollection<HarvesterSnapshot> NoHarvesters =
        new(Array.Empty<HarvesterSnapshot>());
}
