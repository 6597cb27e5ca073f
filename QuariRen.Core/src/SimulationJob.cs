/*
 * Named jobs of a simulation frame passed to ISimulationJobs.Run, covering navigation, movement,
 * combat, economy, AI, game flow and replication.
 */
namespace QuariRen.Core;

public enum SimulationJob
{
    Navigation = 0,
    Movement = 1,
    Construction = 2,
    SpatialSync = 3,
    Combat = 4,
    Fog = 5,
    Harvester = 6,
    Support = 7,
    Training = 8,
    Sandbox = 9,
    Crates = 10,
    EconomyIncludingProduction = 11,
    Ai = 12,
    GameFlow = 13,
    SuperweaponStatus = 14,
    Replication = 15,
}
