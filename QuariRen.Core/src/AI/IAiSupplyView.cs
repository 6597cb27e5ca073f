/*
 * An optional view that SupplyNode casts the world view to in order to read its own truck's supply
 * state.
 */
namespace QuariRen.Core.AI;

public interface IAiSupplyView
{
    bool TryGetOwnSupplyTruck(long owner, EntityKey truck, out SupplyTruckSnapshot snapshot);
}
