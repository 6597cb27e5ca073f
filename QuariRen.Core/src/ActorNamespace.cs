/*
 * Tells whether an acting party is a human player or the AI.
 */
namespace QuariRen.Core;

public enum ActorNamespace
{
    Human = 0,
    Ai = 1,
}
