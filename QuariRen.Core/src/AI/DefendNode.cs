namespace QuariRen.Core.AI;

/// <summary>
/// Defense entry point for the behavior tree.
/// </summary>
public static class DefendNode
{
    // Delegates to the shared defense response.
    public static BTStatus Tick(AiBlackboard bb)
    {
        if (bb == null) return BTStatus.Failure;
        // All defense logic lives in the attack node.
        return AttackNode.Defend(bb);
    }
}
