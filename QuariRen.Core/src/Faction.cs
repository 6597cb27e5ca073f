/*
 * The two playable factions, stored as a byte.
 */
namespace QuariRen.Core;

public enum Faction : byte
{
    Vanguard = 0,
    Syndicate = 1,
}
