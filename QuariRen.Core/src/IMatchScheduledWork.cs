/*
 * Deferred work executed against the match authority.
 */
namespace QuariRen.Core;

public interface IMatchScheduledWork
{
    void Execute(MatchAuthority authority);
}
