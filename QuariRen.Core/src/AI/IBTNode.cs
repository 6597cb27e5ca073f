/*
 * A generic behaviour-tree node ticked with a blackboard; it is contravariant in the blackboard
 * type.
 */
namespace QuariRen.Core.AI;

public interface IBTNode<in TBlackboard>
{
    BTStatus Tick(TBlackboard blackboard);
}
