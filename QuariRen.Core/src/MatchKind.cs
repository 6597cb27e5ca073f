/*
 * The modes a match can run in: normal, training, sandbox or blitz.
 */
namespace QuariRen.Core;

public enum MatchKind
{
    Normal = 0,
    Training = 1,
    Sandbox = 2,
    Blitz = 3,
}
