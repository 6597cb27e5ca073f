namespace QuariRen.Core.AI;

/// <summary>
/// Result of a behavior-tree node tick.
/// </summary>
public enum BTStatus
{
    Success = 0,
    Failure = 1,
    Running = 2,
}
