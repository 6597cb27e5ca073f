/*
 * Match lifecycle phases, from lobby through running to ended.
 */
namespace QuariRen.Core;

public enum MatchPhase
{
    Lobby = 0,
    Running = 1,
    Ended = 2,
}
