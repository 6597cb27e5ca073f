namespace QuariRen.Core.AI;

/// <summary>
/// AI strategy bias used by the production and economy nodes.
/// </summary>
public enum AiPersonality
{
    Balanced = 0,
    Rush = 1,
    Turtle = 2,
    Economy = 3,
}
