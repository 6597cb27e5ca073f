/*
 * Checks used in command validation: known definitions and target visibility.
 */
namespace QuariRen.Core;

public interface ICommandPolicy
{
    bool HasDefinition(EntityKind kind, string definitionId);
    bool IsTargetVisible(ActorContext actor, EntityState target);
}
