/*
 * Presents the world as the AI nodes read it. It covers match identity and phase, map and grid
 * size, credits and energy, and snapshots of buildings, harvesters and entities. It also offers
 * placement checks, visibility and hostility tests, and an enemy base position that may be absent.
 */
using System.Collections.ObjectModel;

namespace QuariRen.Core.AI;

public interface IAiWorldView
{
    string MatchUid { get; }
    long Epoch { get; }
    MatchPhase Phase { get; }
    double MapWidth { get; }
    double MapHeight { get; }
    double GridSize { get; }
    int GridWidth { get; }
    int GridHeight { get; }
    bool HasCredits(long owner, double amount);
    double GetCredits(long owner);
    double GetEnergyProduced(long owner);
    double GetEnergyConsumed(long owner);
    ReadOnlyCollection<BuildingSnapshot> SnapshotBuildings();
    bool CanPlaceAt(long owner, string buildingType, int gridX, int gridZ);
    bool TryGetProductionQueue(EntityKey buildingKey, out ProductionQueueSnapshot snapshot);
    ReadOnlyCollection<HarvesterSnapshot> SnapshotHarvesters();
    /// <summary>
    /// The nodes walk this list themselves and match buildings to their entity records by key.
    /// </summary>
    ReadOnlyCollection<EntityState> SnapshotEntities();
    bool IsEntityVisible(int team, EntityState entity);
    WorldPosition? GetEnemyBasePosition(int myTeam);
    bool IsHostile(int team, EntityState entity);
}
