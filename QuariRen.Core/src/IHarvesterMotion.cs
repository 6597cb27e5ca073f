/*
 * Movement services for harvesters: move, stop, stuck time, and reachability that may be unknown
 * (null).
 */
namespace QuariRen.Core;

public interface IHarvesterMotion
{
    bool HasMoveTarget(EntityKey unit);
    void RequestMove(EntityKey unit, WorldPosition target);
    void Stop(EntityKey unit);
    double StuckSeconds(EntityKey unit);
    bool? IsReachable(WorldPosition from, WorldPosition to);
}
