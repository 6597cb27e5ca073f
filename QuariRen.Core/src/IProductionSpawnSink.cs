/*
 * Notified when a produced unit spawns, with its producer and an optional rally point.
 */
namespace QuariRen.Core;

public interface IProductionSpawnSink
{
    void OnUnitSpawned(EntityKey unit, EntityKey producer, WorldPosition? rally);
}
