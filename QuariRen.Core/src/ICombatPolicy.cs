/*
 * A combat rules hook: target visibility, an attacker's current operation, and notice of a
 * destruction.
 */
namespace QuariRen.Core;

public interface ICombatPolicy
{
    bool IsVisible(int team, EntityState target);
    bool TryGetOperation(EntityState attacker, out CombatOperation operation);
    void OnDestroyed(EntityState destroyed, EntityKey attacker);
}
