/*
 * Queries the AI uses for credits, energy, buildings, placement, production queues, harvesters and
 * team visibility. IAiWorldView declares the same members and adds match, map and entity data.
 */
using System.Collections.ObjectModel;

namespace QuariRen.Core.AI;

public interface IAiRulesReader
{
    bool HasCredits(long owner, double amount);
    double GetCredits(long owner);
    double GetEnergyProduced(long owner);
    double GetEnergyConsumed(long owner);
    ReadOnlyCollection<BuildingSnapshot> SnapshotBuildings();
    bool CanPlaceAt(long owner, string buildingType, int gridX, int gridZ);
    bool TryGetProductionQueue(EntityKey buildingKey, out ProductionQueueSnapshot snapshot);
    ReadOnlyCollection<HarvesterSnapshot> SnapshotHarvesters();
    bool IsEntityVisible(int team, EntityState entity);
}
